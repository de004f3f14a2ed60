namespace ZXAccel
{
    /// <summary>
    /// Receives the outcome of a request. The key names the request, so one window can tell its
    /// requests apart in a single pair of methods.
    /// </summary>
    public interface ICallBack
    {
        void Success(string key, string result);

        void Failure(string key, string error);
    }
}
