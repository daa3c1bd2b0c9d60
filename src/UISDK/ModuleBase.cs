namespace Ixtelin.Daltevia.UISDK
{
    /// <summary>
    /// The base of a module: the host loads a class deriving directly from it, calls Init once,
    /// passes on device arrivals and removals, and calls Shutdown at the end.
    /// </summary>
    public abstract class ModuleBase
    {
        public abstract void Init(IModuleController controller, ModuleInfo info);

        public abstract void Shutdown();

        public virtual void DeviceAdded(uint vid, uint pid, int handle)
        {
        }

        public virtual void DeviceRemoved(uint vid, uint pid, int handle)
        {
        }
    }
}
