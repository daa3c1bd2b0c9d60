using System.Reflection;
using System.Threading;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The start-up check for a running installer wizard, which holds a named mutex while it runs.
    /// </summary>
    public class WizardCheckTests
    {
        private static bool wizardRunning()
        {
            return (bool)typeof(Ixtelin.Daltevia.UI.CommonConfigLoader).Assembly.GetType("Ixtelin.Daltevia.UI.RzUtils")
                .GetMethod("CheckifRzWizardRunning", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void TheCheckLeavesTheWizardsMutexFree()
        {
            bool first = wizardRunning();
            bool fromAnotherThread = true;
            var other = new Thread(() => fromAnotherThread = wizardRunning());
            other.Start();
            other.Join();

            Assert.False(first);
            Assert.False(fromAnotherThread);
        }
    }
}
