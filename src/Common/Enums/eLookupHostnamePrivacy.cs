namespace TALDANIX.Check.Common.Enums
{
    /// <summary>
    /// Whether a DNS lookup is for public hostnames or for the vendor's own.
    /// </summary>
    public enum eLookupHostnamePrivacy
    {
        Public,
        Taldanix
    }
}
