/*
 * Builds a multipart/form-data request body from named text and file fields. Fields are kept in a
 * dictionary, so adding the same key again replaces the earlier value. Build picks a boundary that
 * none of the field data contains, writes each part as headers, a blank line, the data and CRLF,
 * then adds the closing delimiter. The caller must put the returned Boundary into the request's
 * Content-Type header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveVik
{
    /// <summary>
    /// Helper class to build bodies for multi-part form POSTs.
    /// <remarks>
    /// Multi-part form POSTs are necessary when submitting files to a REST API.
    /// For example, uploading a file to Github: https://developer.github.com/v3/repos/contents/#create-a-file
    /// </remarks>
    /// 
    /// For an example of how this is necessary / works with other implementations, see:
    /// https://stackoverflow.com/questions/7367771/have-httpclient-automatically-set-the-content-type-header-to-multipart-form-dat
    /// </summary>
    public class MultipartFormPOSTBodyBuilder
    {
        /// <summary>
        /// Parts are written in the dictionary's enumeration order.
        /// </summary>
        private readonly Dictionary<string, FieldData> fields = new Dictionary<string, FieldData>();

        public MultipartFormPOSTBodyBuilder AddTextValue(string key, string value)
        {
            fields[key] = new FieldData(value);
            return this;
        }

        public MultipartFormPOSTBodyBuilder AddFileValue(string key, string filename, byte[] value, string mimeType = "application/octet-stream")
        {
            fields[key] = new FieldData(value, filename, mimeType);
            return this;
        }

        public class MultiPartFormPOSTBody
        {
            public MultiPartFormPOSTBody(string boundary, byte[] data)
            {
                Boundary = boundary;
                Data = data;
            }

            public string Boundary { get; }
            public byte[] Data { get; }
        }

        /// <summary>
        /// Example with one text field a=x and boundary B: "--B\r\nContent-Disposition: form-data;
        /// name=\"a\"\r\n\r\nx\r\n--B--\r\n". Text parts get no Content-Type line, while file parts
        /// add filename and Content-Type.
        /// </summary>
        public MultiPartFormPOSTBody Build()
        {
            var boundary = RandomBoundaryMarker();

            var data = new List<byte>();
            var newline = "\r\n";

            //ref https://tools.ietf.org/html/rfc7578#section-4.2
            //showing that the boundaries between each form field are just --BOUNDARY not --BOUNDARY--
            foreach (var f in fields)
            {
                var front_fields = new StringBuilder();
                front_fields.Append("--");
                front_fields.Append(boundary);
                front_fields.Append(newline);
                front_fields.Append("Content-Disposition: form-data; name=\"");
                front_fields.Append(f.Key);
                front_fields.Append('"');
                if (f.Value.IsFile)
                {
                    front_fields.Append("; filename=\"");
                    front_fields.Append(f.Value.FileName);
                    front_fields.Append('"');
                    front_fields.Append(newline);
                    front_fields.Append("Content-Type: ");
                    front_fields.Append(f.Value.MimeType);
                }
                front_fields.Append(newline);
                front_fields.Append(newline);

                data.AddRange(Encoding.UTF8.GetBytes(front_fields.ToString()));
                data.AddRange(f.Value.Data);

                data.AddRange(Encoding.UTF8.GetBytes(newline));
            }

            var end_fields = new StringBuilder();
            end_fields.Append("--");
            end_fields.Append(boundary);
            end_fields.Append("--");
            end_fields.Append(newline);
            data.AddRange(Encoding.UTF8.GetBytes(end_fields.ToString()));

            return new MultiPartFormPOSTBody(boundary, data.ToArray());
        }

        private class FieldData
        {
            public bool IsFile { get; }

            public byte[] Data { get; }

            public string FileName { get; }

            public string MimeType { get; }

            /// <summary>
            /// Text is stored as UTF-8 bytes; the text/plain MimeType is kept but Build never
            /// writes it for text parts.
            /// </summary>
            public FieldData(string value)
            {
                IsFile = false;
                Data = Encoding.UTF8.GetBytes(value);
                MimeType = "text/plain";
            }

            public FieldData(byte[] value, string filename, string mimeType)
            {
                IsFile = true;
                Data = value;
                FileName = filename;
                MimeType = mimeType;
            }
        }

        /// <summary>
        /// Each candidate is "-----FormBoundary" plus 20 characters drawn from a 36-character set.
        /// A new candidate is drawn whenever any field's bytes contain the current one, so with no
        /// fields the first candidate is returned.
        /// </summary>
        private string RandomBoundaryMarker()
        {
            bool found_safe = false;
            var random = new Random();
            string chars = "0123456789ABCDEFGIHJKLMNOPQRSTUVWXYZ";
            string final_boundary = "";

            while (!found_safe)
            {
                var sb = new StringBuilder("-----FormBoundary");

                for (int i = 0; i < 20; i++)
                    sb.Append(chars[random.Next(chars.Length)]);

                final_boundary = sb.ToString();
                byte[] marker = Encoding.ASCII.GetBytes(final_boundary);

                found_safe = true;
                foreach (var f in fields)
                {
                    if (f.Value.Data.HasSubstring(marker))
                    {
                        found_safe = false;
                        break;
                    }
                }
            }

            return final_boundary;
        }
    }
}
