/*
 * Declares two attributes: one carries a code, type and display text fixed at construction; the
 * other describes a register by length, start and data type.
 */
using System;

using Common;

namespace Business.DeviceInfors
{
    public class InformationCode : Attribute
    {
        public string InforCode { get; protected set; }
        public En_InforType InforType { get; protected set; }
        public string DisplayText { get; protected set; }

        public InformationCode(string Code, En_InforType type, string displaytxt)
        {
            InforCode = Code;
            InforType = type;
            DisplayText = displaytxt;
        }
    }

    /// <summary>
    /// Only RegisterLength has a public setter, so the start and data type keep their defaults
    /// unless set inside the class.
    /// </summary>
    public class RegisterInfor : Attribute
    {
        public int RegisterLength { get; set; }

        public string RegisterStartHex { get; private set; }

        public int DataType { get; private set; }
    }
}
