/*
 * Pairs a key name with a string value; both stay settable after construction.
 */
namespace Selrivo.Core.Database.MongoCast;

public class MongoKey
{
    public MongoKey(string keyName, string value)
    {
        Key = keyName;
        Value = value;
    }
    public string Key { get; set; }

    public string Value { get; set; }
}
