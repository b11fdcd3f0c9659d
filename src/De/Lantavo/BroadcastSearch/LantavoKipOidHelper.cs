namespace De.Lantavo.BroadcastSearch
{
    // Class is used by platform builds
    // ReSharper disable once ClassNeverInstantiated.Global
    public static class LantavoKipOidHelper
    {
        public const string Kip = "KIP";
        // ReSharper disable once MemberCanBePrivate.Global
        public const string Katsuragawa = "Katsuragawa Electric CO., LTD.";
        // Class is used by platform builds
        // ReSharper disable once MemberCanBePrivate.Global
        public const uint IanaNumber = 21687;
        public const string RootOid = "1.3.6.1.4.1.21687.1";
        public const string SnmpEngineId = "1.3.6.1.6.3.10.2.1.1.0";
        public const string PpmPrinterIeee1284DeviceId = "1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1";
        public const string PpmPrinterName = "1.3.6.1.4.1.2699.1.2.1.2.1.1.2.1";
        public const string PrtMarkerProcessColorants = "1.3.6.1.2.1.43.10.2.1.6.1.1";
        public const string IfPhysAddress = "1.3.6.1.2.1.2.2.1.6.1";
        public const string KipSessionSalt = "1.3.6.1.4.1.21687.1.1.1.3.1";
    }
}
