namespace ValdeLio
{
    public static class Ver
    {
        /// <summary>
        /// Kept in step with the assembly version attributes.
        /// </summary>
        public const string Version = "1.25.2";
        public const string Product = "ValdeLio";
    }

    public static class IM
    {
        /// <summary>
        /// Codes travel as one byte each; a code must stay unique and identical on both ends.
        /// </summary>
        public const byte Move = 1;
        public const byte Button = 2;
        public const byte Wheel = 3;
        public const byte Key = 4;
        public const byte Clip = 5;
        public const byte Enter = 6;
        public const byte Leave = 7;

        public const byte Ping = 8;

        /// <summary>
        /// The replies and handshake sit in their own range from 20, apart from the input codes.
        /// </summary>
        public const byte Hello = 20;
        public const byte ClipBack = 21;
        public const byte Pong = 22;
    }

    public static class Links
    {
        public const string NewDevice = "https://downloads.example/downloads/valdelio/ValdeLio-Setup-NewDevice.exe";
        public const string VersionJson = "https://downloads.example/downloads/valdelio/version.json";
        public const string LatestJson = "https://downloads.example/downloads/valdelio/latest.json";
    }

}
