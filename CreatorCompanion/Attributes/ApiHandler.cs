namespace VCCApp.Attributes;

[AttributeUsage(AttributeTargets.Method)]
public class ApiHandler : Attribute
{
    public enum HttpMethod { GET, POST, DELETE }

    public ApiHandler(string path) : this(HttpMethod.GET, path)
    {
    }

    public ApiHandler(HttpMethod method, string path)
    {
        Method = method;
        Path = path;
    }

    public HttpMethod Method { get; }
    public string Path { get; }
}

[AttributeUsage(AttributeTargets.Method)]
public class ApiTimeoutAttribute : Attribute
{
    public ApiTimeoutAttribute(int timeout) => Timeout = timeout;

    public int Timeout { get; }
}
