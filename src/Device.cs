/*
 * Holds one detected device's vendor id, product id and handle value; DeviceMgr creates a fresh
 * one for each connect or disconnect event and hands it to subscribers.
 */
namespace Ixtelin.Daltevia
{
    public class Device
    {
        private uint  vid;
        private uint  pid;
        private long handle;

        public uint Pid
        {
            get { return this.pid; }
            set { this.pid = value; }
        }
        public uint Vid
        {
            get { return this.vid; }
            set { this.vid = value; }
        }
        public long Handle
        {
            get { return this.handle; }
            set { this.handle = value; }
        }
    }
}
