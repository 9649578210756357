namespace BOSCommon.Models;

/// <summary>
/// A reply body that wraps its data.
/// </summary>
public class Dto<T>
{
    public Dto(T data)
    {
        Data = data;
    }

    public T Data { get; set; }
}
