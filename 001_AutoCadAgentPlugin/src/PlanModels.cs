/*
 * Holds a list of model strings that starts empty, so it is never null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoCadAgentPlugin
{
    public class PlanModels
    {
        public List<string> Models { get; set; } = new List<string>();
    }
}
