namespace TellaVia.Core.Api;

/// <summary>One platform call's answer.</summary>
public sealed class ApiResult<T>
{
    public bool Ok { get; init; }
    public T? Data { get; init; }
    /// <summary>The HTTP status; 0 when the platform could not be reached.</summary>
    public int HttpStatus { get; init; }
    /// <summary>The platform's own message when it sent one, else what went wrong.</summary>
    public string BestError { get; init; } = "";
}
