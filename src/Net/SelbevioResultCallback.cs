namespace Selbevio.Net
{
    /// <summary>
    /// Receives the <see cref="SelbevioResult{T}"/> of an asynchronous Selbevio service call
    /// </summary>
    public delegate void SelbevioResultCallback<T> (SelbevioResult<T> result);
}
