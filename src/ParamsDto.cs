/*
 * Plain data holders for exported parameter definitions, phase names and parameter values.
 */
using System.Collections.Generic;

namespace Cam.Downgrade
{
    public class ParamDefDto
    {
        public string Name;
        public string DataType;
        public string Group;
        public bool Instance;
        public List<long> Categories = new List<long>();
    }

    public class ParamsDto
    {
        public List<string> Phases = new List<string>();
        public List<ParamDefDto> Defs = new List<ParamDefDto>();
        /// <summary>
        /// Values are keyed first by a numeric id, then by parameter name, and stored as strings.
        /// </summary>
        public Dictionary<long, Dictionary<string, string>> Values = new Dictionary<long, Dictionary<string, string>>();
    }
}
