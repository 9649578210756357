// ReSharper disable once CheckNamespace
namespace RendaLia.Http.Session
{
    /// <summary>
    /// Callers rely on Deserialize returning the same shape that Serialize wrote.
    /// </summary>
    public interface IJsonSerializer
    {
        string Serialize(object obj);
        T Deserialize<T>(string json);
    }
}
