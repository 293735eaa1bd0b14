namespace AlneRio.Licensing;

/// <summary>The fields a review is made of</summary>
public enum ReviewField
{
    /// <summary>
    /// Rating, Name, Text and Other are the fields a review is built from.
    /// </summary>
    Rating,
    Name,
    Text,
    Other
}
