/*
 * Empty configuration class that holds nothing; only a parameterless constructor.
 */
namespace Common.Configurations
{
    public class Custom
    {
        public Custom()
        { }
    }
}
