/*
 * Integer constants grouped by prefix; the CA_ values are distinct single bits, so several can be
 * combined with bitwise OR into one mask.
 */
namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// Some homeseer constants to use
    /// </summary>
    internal class HomeSeer
    {
        public const int CA_IR = 0x02;
        public const int CA_IO = 0x04;
        public const int CA_SEC = 0x08;
        public const int CA_THERM = 0x10;
        public const int CA_MUSIC = 0x20;

        public const int ERR_NONE = 0;
        public const int ERR_SEND = 1;
        public const int ERR_INIT = 2;

        public const int AL_FREE = 1;
        public const int AL_LICENSED = 2;
    }
}
