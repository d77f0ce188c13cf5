/*
 * Holds a named temperature reading with its lower and upper limits; nothing here checks that
 * Value lies inside them.
 */
namespace RENDANOR.MesSyII.Lib
{
    public class Temperature
    {
        public string Name;
        public double Value;
        public double LowerLimit;
        public double UpperLimit;

        public Temperature()
        {
        }

        public Temperature(string name, double value, double lowerLimit, double upperLimit)
        {
            Name = name;
            Value = value;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }
    }
}
