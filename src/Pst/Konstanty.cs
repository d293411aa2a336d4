/*
 * Shared enums and the 16-bit property IDs used to look up PST properties.
 */
namespace PstProhlizec.Pst
{
    // druh obsahu složky
    public enum DruhObsahu { Posta, Kontakty, Kalendar, Ukoly, Poznamky, Denik }

    public enum DruhTela { Zadne, Text, Html, Rtf }

    // pstId vlastností (vlastnost = pstId<<16 | typ; flag MV v typu).
    public static class Tag
    {
        /// <summary>
        /// The IDs carry no type; e.g. Subject 0x0037 read as a Unicode string forms 0x0037001F.
        /// AttachDataBin is the value that MsgZapis inspects to detect embedded messages.
        /// </summary>
        public const ushort Importance = 0x0017, MessageClass = 0x001A, Subject = 0x0037, ClientSubmitTime = 0x0039,
            SentRepresentingName = 0x0042, SentRepresentingEmail = 0x0065,
            TransportHeaders = 0x007D,
            SenderName = 0x0C1A, SenderEmail = 0x0C1F,
            RecipientType = 0x0C15, DisplayBcc = 0x0E02, DisplayCc = 0x0E03, DisplayTo = 0x0E04, DeliveryTime = 0x0E06,
            MessageFlags = 0x0E07, MessageSize = 0x0E08, AttachSize = 0x0E20,
            Body = 0x1000, RtfCompressed = 0x1009, Html = 0x1013,
            InternetMessageId = 0x1035,
            DisplayName = 0x3001, AddrType = 0x3002, EmailAddress = 0x3003,
            ContentCount = 0x3602, ContentUnread = 0x3603, Subfolders = 0x360A, ContainerClass = 0x3613,
            IpmSubtreeEntryId = 0x35E0, AttachDataBin = 0x3701, AttachFilename = 0x3704, AttachMethod = 0x3705,
            AttachLongFilename = 0x3707, AttachMimeTag = 0x370E, AttachContentId = 0x3712, AttachFlags = 0x3714,
            AttachmentHidden = 0x7FFE,
            SmtpAddress = 0x39FE, InternetCpid = 0x3FDE, MessageCodepage = 0x3FFD,
            AttrHidden = 0x10F4, SenderSmtp = 0x5D01, SentRepresentingSmtp = 0x5D02,
            PstPassword = 0x67FF; // PidTagPstPassword
    }
}
