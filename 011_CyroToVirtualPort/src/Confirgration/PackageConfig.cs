/*
 * Immutable holder of an enable flag, a length and a time, all fixed by the constructor.
 */
namespace CyroTo.VirtualPort.Confirgration
{
    public class PackageConfig
    {
        public PackageConfig(bool enable, int length, int time)
        {
            Enable = enable;
            Length = length;
            Time = time;
        }

        public bool Enable { get; }
        public int Length { get; }
        public int Time { get; }
    }

}
