/*
 * Pairs a name with an element count; the parameterless constructor sets Name to an empty string
 * rather than null and leaves the count at zero.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class BufferSize
    {
        public string Name;
        public int NumberElements;

        public BufferSize() { this.Name = string.Empty; }
        public BufferSize(string name, int numberElements) { this.Name = name; this.NumberElements = numberElements; }
    }
}
