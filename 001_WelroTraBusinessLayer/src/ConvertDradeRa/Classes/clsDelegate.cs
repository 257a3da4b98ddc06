/*
 * Declares ChangeValue, a delegate type with no parameters and no return value, nested in
 * clsDelegate.
 */
namespace ConvertDradeRa.Classes
{
    public class  clsDelegate
    {
        public delegate void ChangeValue();
    }
}
