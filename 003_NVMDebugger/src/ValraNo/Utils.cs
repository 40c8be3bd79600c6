/*
 * Static helpers that copy arrays with a segment removed or two arrays joined, keeping the source
 * element type, and that load or save an object as indented UTF-8 XML through XmlSerializer.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ValraNo
{
    public class Utils
    {
        public static object[] RemoveFromArray(object[] sourceArray, int RemoveStart, int RemoveCount)
        {
            // Keeps sourceArray's runtime element type; for length 5, RemoveStart 1 and
            // RemoveCount 2, element 0 is copied, then elements 3 and 4 land at positions 1 and 2.
            object[] res = (object[])Array.CreateInstance(sourceArray.GetType().GetElementType(), sourceArray.Length - RemoveCount);
            Array.Copy(sourceArray, 0, res, 0, RemoveStart);
            Array.Copy(sourceArray, RemoveStart + RemoveCount, res, RemoveStart, res.Length - RemoveStart);
            return res;
        }
		
		public static Array ArrayMerge(Array a1, Array a2)
		{
			if (a2 == null) return a1;
			// A null on either side returns the other array itself, not a copy; otherwise the
			// result takes a1's element type.
			if (a1 == null) return a2;
			Array res = Array.CreateInstance(a1.GetType().GetElementType(), a1.Length + a2.Length);
			Array.Copy(a1, 0, res, 0, a1.Length);
			Array.Copy(a2, 0, res, a1.Length, a2.Length);
			return res;
		} 
		
		public static object LoadXMLParams(String cFileName, object Default)
        {
			object Res = Default;
			// Default also supplies the type to deserialize, so it must be non-null; a missing
			// file returns it unchanged.
			if (!File.Exists(cFileName)) return Default;
			XmlTextReader inStream = null;
			try
			{
				inStream = new XmlTextReader(cFileName);
				inStream.XmlResolver = null;
				XmlSerializer  xmlSerializer = new XmlSerializer(Default.GetType());
				Res =  xmlSerializer.Deserialize(inStream);				
			}
			finally
			{
				if (inStream != null) inStream.Close();
			}
			return Res;
        }
			
		public static int SaveXMLParams(String cFileName, object Params)
        {
			int Res = 0;
			XmlTextWriter outStream = null;
			try
			{
				outStream = new XmlTextWriter(cFileName, System.Text.Encoding.UTF8);
				outStream.Formatting = Formatting.Indented;				
				outStream.Indentation = 4;
				XmlSerializer  xmlSerializer = new XmlSerializer(Params.GetType());
				xmlSerializer.Serialize(outStream, Params);			
				// Set only after serialization completes; failures surface as exceptions once
				// finally closes the writer.
				Res = 1;
			}
			finally
			{
				if (outStream != null) outStream.Close();
			}
			return Res;
        }

    }
}
