/*
 * Holds an offset and a limit as two ints, with no range checks.
 */
namespace EltaTia.Models.APIResult
{
    public class page_Param
    {
        public int offset { get; set; }
        public int limit { get; set; }
    }
}
