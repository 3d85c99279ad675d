/*
 * Declares asynchronous export to, and import from, a dictionary of string keys and object values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyroTo.UI.Abstractions
{
    public interface IExportable
    {
        Task<IDictionary<string,object>> Export();

        Task Import(IDictionary<string, object> dict);
    }
}
