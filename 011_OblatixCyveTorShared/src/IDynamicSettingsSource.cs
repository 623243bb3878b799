namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// A layer of settings for GlobalAppSettings; a source that is also an
    /// IObservable&lt;DynamicSettings&gt; is followed for new values.
    /// </summary>
    public interface IDynamicSettingsSource
    {
        DynamicSettings Settings { get; }
    }
}
