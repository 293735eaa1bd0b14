namespace AlneRio.Licensing;

/// <summary>
/// A review as it is being written, one value for each <see cref="ReviewField"/> the user fills in;
/// kept until it is sent, so closing the window loses nothing.
/// </summary>
/// <param name="Rating">The stars given; 0 while none are</param>
public sealed record ReviewDraft(int Rating, string Name, string Text);
