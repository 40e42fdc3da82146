/*
 * Description plus coordinate points; JsonProperty fixes the lowercase JSON names for
 * Newtonsoft.Json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selrivo.Core.Commom.Models;
public class Option {
    [JsonProperty("description")]
    public string Description { get; set; }
    [JsonProperty("coordinates")]
    public List<Point> Coordinates { get; set; }
}
