// Stand-in for the EWS Managed API and the Exchange server behind it (see README): the enumerations the program uses.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum MapiPropertyType { Binary, BinaryArray, Boolean, Integer, Long, String, SystemTime }

    public enum DefaultExtendedPropertySet { Common, Address, PublicStrings, InternetHeaders }

    public enum WellKnownFolderName { MsgFolderRoot, RecoverableItemsDeletions }

    public enum ConnectingIdType { SmtpAddress }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public enum FolderTraversal { Shallow, Deep }

    public enum LogicalOperator { And }

    public enum SyncFolderItemsScope { NormalItems }

    public enum ConflictResolutionMode { AlwaysOverwrite }

    public enum BodyType { Text }
}
