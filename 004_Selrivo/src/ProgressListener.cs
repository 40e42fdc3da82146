/// <summary>
/// Pairs an int key with a callback; Match compares the key's text, so 7 matches "7" but not "07".
/// </summary>
public class ProgressListener
{
    private readonly int _key;
    private readonly Action<int> _callback;

    public ProgressListener(int key, Action<int> callback)
    {
        _key = key;
        _callback = callback;
    }

    public void Fire(int value)
    {
        _callback(value);
    }

    public bool Match(string key)
    {
        return _key.ToString() == key;
    }
}
