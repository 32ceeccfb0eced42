/*
 * Holds one speaker's id, name, active flag and two volume values, and converts between a volume
 * relative to a master level and an absolute one.
 */
namespace HSPI_ITUNES_DAAP
{
    public class Speaker
    {
        private long id;
        private string name;
        private bool active;
        private double relativeVolume;
        private double absoluteVolume;

        public long ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool Active
        {
            get { return active; }
            set { active = value; }
        }

        public double RelativeVolume
        {
            get { return relativeVolume; }
            set { relativeVolume = value; }
        }

        public double AbsoluteVolume
        {
            get { return absoluteVolume; }
            set { absoluteVolume = value; }
        }

        public void CalculateAbsoluteFromMaster(double masterVolume)
        {
            // Relative volume is a percent of master: master 80 with relative 50 gives absolute
            // 40.
            absoluteVolume = masterVolume * relativeVolume / 100;
        }

        public void CalculateRelativeFromMaster(double masterVolume)
        {
            // Inverse of the method above: absolute 40 with master 80 gives relative 50. A master
            // of 0 yields infinity or NaN under double arithmetic, not an exception.
            relativeVolume = 100 * absoluteVolume / masterVolume;
        }

        public bool IsLocalSpeaker()
        {
            // An id of 0 marks the local speaker.
            return id == 0;
        }

        /**
         * This returns the id formatted as hex. This is required by iTunes but 
         * also can be used when calling the API
         */
        public string GetIdAsHex()
        {
            // Uppercase hex without padding, so 255 becomes "FF". A negative id gives its 16-digit
            // two's-complement form.
            return id.ToString("X");
        }
    }
}
