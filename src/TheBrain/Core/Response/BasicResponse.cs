using System.Collections;

namespace TheBrain.Core.Response;

/// <summary>A server answer: success, or an error message.</summary>
public class BasicResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Hashtable? Data { get; set; }

    public bool IsSuccess() => Success;

    public static BasicResponse CreateSuccess(Hashtable data) => new() { Success = true, Data = data };
}

/// <summary>An answer carrying an item.</summary>
public class GenericResponse<T> : BasicResponse
{
    public T? Item { get; set; }
}

public class StringResponse : GenericResponse<string> { }

public class LoginResponse : GenericResponse<Guid> { }

public class AccountInfoResponse : GenericResponse<string> { }

/// <summary>Makes answers of a response type.</summary>
public static class Response<T> where T : BasicResponse, new()
{
    public static T CreateError(string message) => new() { Success = false, ErrorMessage = message };
}
