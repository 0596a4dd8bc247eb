// Stand-in for the maker's ZenlerelLib.PacsCmn library: the PACS connection settings, the
// password helper and the PACS exceptions, with only the members this service calls.
namespace ZenlerelLib.PacsCmn
{
    public class PacsConfig
    {
        public string ClientId { get; set; }

        /// <summary>The JSON file the CCure stand-in reads its server data from; a relative path is taken from the executable's folder.</summary>
        public string DataFile { get; set; }
    }

    public static class StringCipher
    {
        /// <summary>No cipher is known here, so the text is given back as it is.</summary>
        public static string TryToDecrypt(string text) => text;
    }
}

namespace ZenlerelLib.PacsCmn.Exceptions
{
    public class PacsInvalidLicenseException : Exception
    {
        public PacsInvalidLicenseException(string message) : base(message) { }
    }

    public class PacsInvalidLoginException : Exception
    {
        public PacsInvalidLoginException(string message) : base(message) { }
    }
}
