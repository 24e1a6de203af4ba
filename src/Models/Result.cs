using System.Net;
using Eureka.Utils;

namespace Eureka.Models;

public class Result<T>
{
    public Result(bool success, T? value, string message)
    {
        Succeeded = success;
        Value = value;
        Message = message;
    }

    public bool Succeeded { get; set; }
    public string? Message { get; set; }
    public T? Value { get; set; }
    public HttpStatusCode? StatusCode { get; set; }
    public bool WasCanceled { get; set; }
}

public static class Result
{
    /// <summary>
    /// Success always carries an empty message, never null.
    /// </summary>
    public static Result<T> Succeeded<T>(T value)
    {
        return new Result<T>(true, value, "");
    }

    /// <summary>
    /// A failure's Value is default(T), which is null for reference types and 0 for numbers.
    /// </summary>
    public static Result<T> Failed<T>(string message = "")
    {
        return new Result<T>(false, default(T), message);
    }
}

public class ApiResponse<T> : Result<T>
{
    /// <summary>
    /// The status goes into the hiding StatusCode below, which keeps it in the base one too, so
    /// code holding a Result&lt;T&gt; reads the same status.
    /// </summary>
    public ApiResponse(HttpStatusCode? statusCode, bool success, T? body, string message) : base(success, body, message)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// The new modifier hides the base property's public setter; both read the same value.
    /// </summary>
    public new HttpStatusCode? StatusCode { get => base.StatusCode; protected set => base.StatusCode = value; }
}

public static class ApiResponse
{
    public static ApiResponse<TBody> Succeeded<TBody>(TBody body, HttpStatusCode statusCode = HttpStatusCode.OK)
    {
        return new ApiResponse<TBody>(statusCode, true, body, "");
    }

    public static ApiResponse<TBody> Failed<TBody>(HttpStatusCode? statusCode = null, string message = "")
    {
        return new ApiResponse<TBody>(statusCode, false, default(TBody), message);
    }

    public static ApiResponse<TBody> FromException<TBody>(Exception ex, HttpStatusCode? code = HttpStatusCode.InternalServerError)
    {
        AppLogger.Logger.Error(ex, "API call failed with exception.");
        // The exception message is passed through as the failure message after the error is
        // logged.
        return Failed<TBody>(code, ex.Message);
    }
}
