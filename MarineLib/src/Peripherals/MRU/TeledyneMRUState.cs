namespace MarineLib.Peripherals.MRU
{
    /// <summary>
    /// A Teledyne MRU reading, with the unit's status flag character.
    /// </summary>
    public class TeledyneMRUState : MRUState
    {
        public char StatusFlag { get; set; }
    }
}
