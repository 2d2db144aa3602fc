namespace EvvoRix
{
    /// <summary>
    /// Пункт выдачи
    /// </summary>
    public class BookPoint
    {
        public int id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// bReadingRoom is derived from Status on each read and has no setter of its own.
        /// </summary>
        public int Status { get; set; }
        public int BranchId { get; set; }
        /// <summary>
        /// True, если пункт выдачи является читальным залом
        /// </summary>
        public bool bReadingRoom { get { return Status == BPDef.bpReadingRoom; } }
    }
}
