/*
 * Declares an empty model class with only a parameterless constructor.
 */
namespace GUI.Model
{
    public class Easely_Logic
    {
        public Easely_Logic() { }
    }
}
