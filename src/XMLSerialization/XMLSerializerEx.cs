/*
 * Keeps one XmlSerializer per type in a static dictionary and uses it to write objects to, and
 * read them from, streams, files, or XmlWriter and XmlReader instances. Every Serialize and
 * DeSerialize overload gets its serializer through GetXmlSerializer, so the first call for a type
 * builds it and later calls reuse it. When a SymmetricAlgorithm is passed, the XML is first
 * rendered into a memory buffer, passed as a UTF-8 string through XmlCryptography, and the
 * resulting text is written out. Reading reverses this: it reads the whole stream as text,
 * decrypts it, and deserializes from a memory buffer. The file-path overloads create or open the
 * file and delegate to the stream overloads.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
#endregion

namespace XMLSerialization
{
    /// <summary>
    /// The class is a cache of XML serializer objects.
    /// Because the initial code generation for XML serialization is slow(,especially to big class)
    /// it is highly recommended for other developers to cache and reuse XmlSerializer objects.
    /// </summary>
    public class XMLSerializerEx
    {
        /// <summary>
        /// Initial capacity of the serializer dictionary; it still grows past 25 entries.
        /// </summary>
        private const int POOL_BUFFER_SIZE = 25;
        /// <summary>
        /// Initial capacity, 4096 bytes, of the memory buffers used on the encrypted paths; they
        /// grow if the XML is larger.
        /// </summary>
        private const int DEFAULT_BUFFER_SIZE = 1024 * 4;
        /// <summary>
        /// One dictionary shared by all callers in the process, keyed by the serialized type; it is
        /// created on first access through Pool.
        /// </summary>
        private static Dictionary<Type, XmlSerializer> _pool;

        /// <summary>
        /// Creates the dictionary lazily, so nothing is allocated until the first serializer is
        /// requested.
        /// </summary>
        private static Dictionary<Type, XmlSerializer> Pool
        {
            get
            {
                // Two first callers at once still end up with one dictionary.
                if (_pool == null)
                {
                    System.Threading.Interlocked.CompareExchange(ref _pool, new Dictionary<Type, XmlSerializer>(POOL_BUFFER_SIZE), null);
                }

                return _pool;
            }
        }

        /// <summary>
        /// The private constructor prevents instances; every member is static.
        /// </summary>
        private XMLSerializerEx()
        {
        }

        public static XmlSerializer GetXmlSerializer<T>()
        {
            Type t = typeof(T);

            // The check, the add and the read happen under one lock, so two threads asking for the
            // same new type cannot both call Add, and no read meets an Add half done.
            lock (Pool)
            {
                if (!Pool.ContainsKey(t))
                {
                    Pool.Add(t, new XmlSerializer(t));
                }

                return Pool[t];
            }
        }

        /// <summary>
        /// Serializes an object with the specified <see cref="System.IO.Stream"/> in <see cref="XmlSerializer"/> format(XML). 
        /// The output can be specified whether or not being encrypted by passing the key of <see cref="SymmetricAlgorithm"/>.
        /// </summary>
        /// <typeparam name="T">The type of the object to serialize.</typeparam>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="outputStream">The target <see cref="Stream"/> for serialized to.</param>
        /// <param name="key">If is null, the data will be serialized with no encrypted.</param>
        public static void Serialize<T>(T obj, Stream outputStream, SymmetricAlgorithm key)
        {
            // Arguments are checked before a serializer is fetched, so bad input fails without the
            // cost of building one.
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            if (!outputStream.CanWrite)
            {
                throw new ArgumentException("Stream can't be written", "outputStream");
            }

            XmlSerializer ser = GetXmlSerializer<T>();
            
            // A non-null key selects the encrypted path; with a null key the XML goes straight to
            // the caller's stream.
            if (key != null)
            {
                using (MemoryStream ms = new MemoryStream(DEFAULT_BUFFER_SIZE))
                {
                    ser.Serialize(ms, obj);
                    // Rewinds the buffer so the following Read starts at the beginning of the
                    // serialized XML; without it, Read would return nothing.
                    ms.Seek(0, SeekOrigin.Begin);
                    byte[] content = new byte[Convert.ToInt32(ms.Length)];
                    ms.Read(content, 0, content.Length);
                    // The XML bytes are decoded as UTF-8, encrypted as a string, and the encrypted
                    // text is encoded back to UTF-8 before writing.
                    string strContent = XmlCryptography.EncryptXML(Encoding.UTF8.GetString(content), key);
                    byte[] bt = Encoding.UTF8.GetBytes(strContent);
                    // The output stream is neither flushed nor closed here; the caller owns it.
                    outputStream.Write(bt, 0, bt.Length);
                }
            }
            else
            {
                ser.Serialize(outputStream, obj);
            }
        }

        /// <summary>
        /// Serializes an object with the specified Uniform Resource Identifier (URI) in Xml format(XML).
        /// The output can be specified whether or not being encrypted by passing the key of <see cref="SymmetricAlgorithm"/>.
        /// </summary>
        /// <typeparam name="T">The type of the object to serialize.</typeparam>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="filePath">The target file URI for serialized to.</param>
        /// <param name="key">If not null, the xml will be encrypted during serializing.</param>
        public static void Serialize<T>(T obj, string filePath, SymmetricAlgorithm key)
        {
            // An empty path is rejected with the same ArgumentNullException as a null one.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // File.Create replaces any existing file. The using block closes it even if
            // serialization throws, in which case the file keeps whatever was written before the
            // failure.
            using (FileStream fs = File.Create(filePath))
            {
                Serialize(obj, fs, key);
            }
        }

        /// <summary>
        /// Serializes an object with the specified <see cref="XmlWriter"/>.
        /// </summary>
        /// <typeparam name="T">The type of the object to serialize.</typeparam>
        /// <param name="writer">The object implements <see cref="XmlWriter"/> used to write the document.</param>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="ns">The ns.</param>
        public static void Serialize<T>(XmlWriter writer, T obj, XmlSerializerNamespaces ns)
        {
            // With no namespaces given, an empty prefix mapped to an empty namespace is added,
            // which stops XmlSerializer from writing its default xsi and xsd declarations on the
            // root element.
            if (ns == null)
            {
                ns = new XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);
            }

            XmlSerializer ser = GetXmlSerializer<T>();
            ser.Serialize(writer, obj, ns);
        }

        /// <summary>
        /// Deserializes the <see cref="XmlSerializer"/> format(XML) document contained by the specific <see cref="Stream"/>.
        /// The input can be specified whether or not being encrypted by passing the key of <see cref="SymmetricAlgorithm"/>.
        /// </summary>
        /// <typeparam name="T">The type of the deserialized object. It is the same as the object passed into Serialize method.</typeparam>
        /// <param name="inputStream">A <see cref="Stream"/> of the URI which references the serialized file.</param>
        /// <param name="key">If is null, the data will be serialized with no encrypted.</param>
        /// <returns>The deserialized object be typed of T.</returns>
        public static T DeSerialize<T>(Stream inputStream, SymmetricAlgorithm key)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            if (!inputStream.CanRead)
            {
                throw new ArgumentException("Stream can't read", "inputStream");
            }

            XmlSerializer ser = GetXmlSerializer<T>();
            // The key must match the one used when serializing, because the decrypted text is
            // handed directly to the serializer.
            if (key != null)
            {
                using (MemoryStream ms = new MemoryStream(DEFAULT_BUFFER_SIZE))
                {
                    string content = null;
                    // Disposing the StreamReader also closes inputStream. The caller's stream is
                    // therefore closed after an encrypted read, but stays open after a plain read.
                    using (StreamReader sr = new StreamReader(inputStream))
                    {
                        // StreamReader picks the encoding from a byte-order mark when present and
                        // otherwise reads the text as UTF-8.
                        content = sr.ReadToEnd();
                    }

                    string strContent = XmlCryptography.DecryptXML(content, key);
                    byte[] bt = Encoding.UTF8.GetBytes(strContent);
                    ms.Write(bt, 0, bt.Length);
                    // The decrypted XML is written into the buffer, and the buffer is rewound so
                    // Deserialize reads it from the start.
                    ms.Seek(0, SeekOrigin.Begin);

                    return (T)ser.Deserialize(ms);
                }
            }
            else
            {
                return (T)ser.Deserialize(inputStream);
            }
        }

        /// <summary>
        /// Deserializes the <see cref="XmlSerializer"/> format(XML) document contained by the specific file path.
        /// The input can be specified whether or not being encrypted by passing the key of <see cref="SymmetricAlgorithm"/>.
        /// </summary>
        /// <typeparam name="T">The type of the deserialized object. It is the same as the object passed into Serialize method.</typeparam>
        /// <param name="filePath">A URI string referencing the serialized file. The actual file path.</param>
        /// <param name="key">If not null, the xml will be decrypted during deserializing.</param>
        /// <returns>The deserialized object be typed of T.</returns>
        public static T DeSerialize<T>(string filePath, SymmetricAlgorithm key = null)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }

            // Checking existence first means a missing file raises FileNotFoundException with the
            // path in its message, rather than an error from File.OpenRead.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(string.Format("File \"{0}\" not found", filePath), "filePath");
            }

            // The file is closed once deserialization returns or throws.
            using (FileStream reader = File.OpenRead(filePath))
            {
                return DeSerialize<T>(reader, key);
            }
        }

        /// <summary>
        /// Deserializes the object from xml format(XML).
        /// </summary>
        /// <typeparam name="T">The type of the deserialized object. It is the same as the object passed into Serialize method.</typeparam>
        /// <param name="reader">The stream object implements <see cref="XmlReader"/> used to read the document.</param>
        /// <returns>The deserialized object be typed of T.</returns>
        public static T DeSerialize<T>(XmlReader reader)
        {
            // The reader is passed to the cached serializer unchanged, so its settings decide how
            // the XML is read.
            XmlSerializer ser = GetXmlSerializer<T>();
            return (T)ser.Deserialize(reader);
        }

    }
}
