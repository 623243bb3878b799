namespace CyveTor.Client.ServerCommunication
{
    public static class MediaTypes
    {
        public const string FormUrlEncoded = "application/x-www-form-urlencoded";
    }
}
