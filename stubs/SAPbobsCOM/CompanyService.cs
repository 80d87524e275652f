// Stand-in for the SAP Business One DI API (SAPbobsCOM), with the members BlobManager calls: the
// company service serves the layouts (RDOC Template blobs) as the files <DocCode>.rpt of a folder,
// given to the constructor or else $SAP_LAYOUT_DIR. The SAP host hands in the real one.
using System;
using System.Collections.Generic;
using System.IO;

namespace SAPbobsCOM
{
    public enum CompanyServiceDataInterfaces
    {
        csdiBlobParams = 1
    }

    public class BlobTableKeySegment
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class BlobTableKeySegments : List<BlobTableKeySegment>
    {
        public BlobTableKeySegment Add()
        {
            var segment = new BlobTableKeySegment();
            base.Add(segment);
            return segment;
        }
    }

    public class BlobParams
    {
        public string Table { get; set; }
        public string Field { get; set; }
        public BlobTableKeySegments BlobTableKeySegments { get; } = new BlobTableKeySegments();
    }

    public class Blob
    {
        public string Content { get; set; }
    }

    public class CompanyService
    {
        private readonly string layoutDir;

        public CompanyService(string layoutDir = null)
        {
            this.layoutDir = layoutDir ?? Environment.GetEnvironmentVariable("SAP_LAYOUT_DIR");
        }

        public object GetDataInterface(CompanyServiceDataInterfaces dataInterface)
        {
            return new BlobParams();
        }

        public Blob GetBlob(BlobParams blobParams)
        {
            var key = blobParams.BlobTableKeySegments.Find(s => s.Name == "DocCode");
            var path = Path.Combine(layoutDir, key.Value + ".rpt");
            if (blobParams.Table != "RDOC" || blobParams.Field != "Template" || !File.Exists(path))
                throw new InvalidOperationException("No layout " + key.Value + " in " + layoutDir);
            return new Blob { Content = Convert.ToBase64String(File.ReadAllBytes(path)) };
        }
    }
}
