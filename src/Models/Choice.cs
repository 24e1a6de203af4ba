/*
 * Pairs a value of any type with a text label; the constructor fixes both, since the setters are
 * private.
 */
namespace Eureka.Models
{
    public class Choice<T>
    {
        public Choice(T value, string label)
        {
            Value = value;
            Label = label;
        }   

        public T Value { get; private set; }
        public string Label { get; private set; }
    }
}
