namespace DIHelper
{
    /// <summary>
    /// One junction: its registry key number, the folder that was moved and where it went.
    /// </summary>
    public class Junction
    {
        private int iKey;
        private string sSource;
        private string sTarget;

        public Junction(int key, string source, string target)
        {
            this.iKey = key;
            this.sSource = source;
            this.sTarget = target;
        }

        public int Key
        {
            get
            {
                return iKey;
            }
        }

        public string Source
        {
            get
            {
                return sSource;
            }
        }

        public string Target
        {
            get
            {
                return sTarget;
            }
        }
    }
}
