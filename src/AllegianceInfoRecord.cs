namespace MosswartMassacre
{
    /// <summary>
    /// One member record from an allegiance tree response
    /// </summary>
    public struct AllegianceInfoRecord
    {
        /// <summary>
        /// The default struct has a null name, and CharacterStats uses that as the "no record"
        /// signal.
        /// </summary>
        public string name;
        public int rank;
        public int race;
        public int gender;

        public AllegianceInfoRecord(string _name, int _rank, int _race, int _gender)
        {
            name = _name;
            rank = _rank;
            race = _race;
            gender = _gender;
        }
    }
}
