/*
 * Defines a public struct of ten int fields describing one evaluated unit, with two internal enums
 * listing unit read states and unit types ranging from paper down to phoneme.
 */
namespace EvaluateLib
{
    public struct ISE_UNIT_INFO
    {
        public int unit_type;
        public int unit_index;
        public int unit_read_status;
        public int unit_errcheck_status;
        public int unit_score;
        public int unit_accuracy;
        public int unit_fluency;
        public int unit_score_confidence;
        /// <summary>
        /// time_beg and time_end are plain ints; nothing here fixes their time unit.
        /// </summary>
        public int time_beg;
        public int time_end;
    }
    /// <summary>
    /// This enum is internal while the struct is public, so code outside the assembly sees
    /// unit_read_status only as an int.
    /// </summary>
    enum ISE_UNIT_READ_STATUS
    {
        UNREAD = 0,
        CHECKING = 1,
        HASREAD = 2,
        REREAD = 3
    }

    enum ISE_UNIT_TYPE
    {
        ISEUTPAPER = 0,
        ISEUTPART = 1,
        ISEUTSENTENCE = 2,
        ISEUTWORD = 3,
        ISEUTSYLLABLE = 4,
        ISEUTPHONEME = 5,
        ISEUTRUBBISH = 6,
        ISEUTINTERWORD = 7
    }

}
