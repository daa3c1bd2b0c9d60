namespace Ixtelin.Daltevia.UISDK
{
    /// <summary>
    /// One installed module as the modules file lists it.
    /// </summary>
    public class ModuleInfo
    {
        public string ModuleName { get; set; }
        public string DLLLoadPath { get; set; }
    }
}
