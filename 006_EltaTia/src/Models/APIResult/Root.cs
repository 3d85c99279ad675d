/*
 * Wraps a list of DevDatapoints, serialized under the property name devDatapoints.
 */
using System.Collections.Generic;

namespace EltaTia.Models.APIResult
{
    public class Root
    {


        public List<DevDatapoints> devDatapoints { get; set; }
    }
}
