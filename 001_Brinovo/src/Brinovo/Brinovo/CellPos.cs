/*
 * Holds a section and row index pair as public fields.
 */
namespace Brinovo
{
    public class CellPos
    {
        public int section;
        public int row;

        public CellPos(int sect, int ro)
        {
            section = sect;
            row = ro;
        }
    }
}
