namespace Selbevio.Util
{
    /// <summary>
    /// One step of the edit script MeyersDiff returns: len items from off.
    /// Match and Delete count in the old list (items kept / removed), Insert in the
    /// new list (items added). A class, because MeyersDiff lengthens the last edit in place.
    /// </summary>
    public class DiffEdit
    {
        public DiffOp op;
        public int off;
        /// <summary>
        /// For example, Delete with off 2 and len 3 removes old items 2, 3 and 4.
        /// </summary>
        public int len;

        public DiffEdit (DiffOp op, int off, int len)
        {
            this.op = op;
            this.off = off;
            this.len = len;
        }
    }
}
