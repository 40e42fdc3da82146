/*
 * One query step: key, field path, operator and direction as strings, an arbitrary value, and an
 * optional limit.
 */
namespace Selrivo.Core.Commom.Models;
public class QueryOperationModel
{
    public string key { get; set; }
    public string fieldPath { get; set; }
    public string opStr { get; set; }
    public object value { get; set; }
    public string directionStr { get; set; }
    public int? limit { get; set; }
}
