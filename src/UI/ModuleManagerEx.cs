/*
 * An exception type that carries only a message, passed to the base Exception.
 */
using System;

namespace Ixtelin.Daltevia.UI
{
    public class ModuleManagerEx : Exception
    {
        public ModuleManagerEx(string msg) : base(msg) { }
    }
}
