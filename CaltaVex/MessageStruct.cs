namespace CaltaVex
{
    /// <summary>
    /// One message of the list, as an ITEM of the LIST serves it
    /// </summary>
    public struct MessageStruct
    {
        public int ID;
        public string subnet, datum, parrent, text;
    }
}
