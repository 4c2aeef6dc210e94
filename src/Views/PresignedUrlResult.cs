namespace PriraRen.Views;

/// <summary>
/// The outcome of the upload server's presign call: the parsed answer on success, else the error
/// text.
/// </summary>
public class PresignedUrlResult
{
    public bool Success { get; set; }
    public PresignedUrlResponse? Response { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// The presign answer: url takes the PUT, image_url and slug go to the confirm call and the link.
/// </summary>
public class PresignedUrlResponse
{
    public string? url { get; set; }
    public string? image_url { get; set; }
    public string? slug { get; set; }
}
