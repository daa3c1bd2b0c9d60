namespace Ixtelin.Daltevia.UISDK
{
    /// <summary>
    /// What a loaded module may ask of the program that hosts it.
    /// </summary>
    public interface IModuleController
    {
        void AlertUser();
    }
}
