/*
 * Declares an abstract base whose subclasses give one yes-or-no compatibility answer.
 */
namespace Web_Tester
{
    public abstract class CompatibilityChecker
    {
        public abstract bool Compatible();
    }
}
