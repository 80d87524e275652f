/*
 * Holds one report-file row as mutable fields: template code, printer code, file name and a raw
 * byte payload are exposed through properties, while the info, template name and printer name
 * fields have no accessor here. Clone copies every field shallowly, so the clone and the original
 * share the same byte array.
 */
using System;

namespace CylaLia.LabelPrintingProxy.Core.Database.DataStructure.TableRepresentation
{
    public class ReportFileTR : ICloneable
    {
        private string _Info;
        private string _TemplateCode;
        private string _TemplateName;
        private string _PrinterCode;
        private string _PrinterName;
        private byte[] _Blobdata;
        private string _File;
        public ReportFileTR()
        {

        }

        public string TemplateCode
        {
            get
            {
                return _TemplateCode;
            }

            set
            {
                _TemplateCode = value;
            }
        }

        public byte[] Blobdata
        {
            get
            {
                return _Blobdata;
            }

            set
            {
                _Blobdata = value;
            }
        }

        public string PrinterCode
        {
            get
            {
                return _PrinterCode;
            }

            set
            {
                _PrinterCode = value;
            }
        }

        /// <summary>
        /// FileName reads and writes the _File field; there is no separate name field.
        /// </summary>
        public string FileName
        {
            get
            {
                return _File;
            }

            set
            {
                _File = value;
            }
        }

        /// <summary>
        /// MemberwiseClone copies references, so changing bytes inside Blobdata on either copy is
        /// seen by both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }




}
