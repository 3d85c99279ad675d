namespace CalleVia.Events
{
    /// <summary>
    /// How strongly a found update is advised: Major is forced, Minor only marks the settings button.
    /// The humanized name is also the resource key of its tooltip text.
    /// </summary>
    public enum UpdateAdvice
    {
        Minor,
        Major
    }
}
