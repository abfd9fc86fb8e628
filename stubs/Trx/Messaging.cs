// Substituto da biblioteca de mensageria Trx (ISO 8583), que nenhum registro serve: apenas os
// membros que src/UTIL/translator.cs, src/UTIL/XmlWALKISOTranslator.cs e src/CONCENTRADOR chamam.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Trx.Utilities;

namespace Trx.Messaging
{
    public class MessagingException : Exception
    {
        public MessagingException(string message) : base(message)
        {
        }

        public MessagingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Campo de uma mensagem: um texto, ou uma sub-mensagem (Value é então a Message interna).
    /// Uma sub-mensagem interpretada guarda o texto como veio, que ToString() dá.
    /// </summary>
    public class Field
    {
        private readonly int fieldNumber;
        private readonly object value;
        private readonly string texto;

        public Field(int fieldNumber, object value, string texto = null)
        {
            this.fieldNumber = fieldNumber;
            this.value = value;
            this.texto = texto;
        }

        public int FieldNumber
        {
            get { return fieldNumber; }
        }

        public object Value
        {
            get { return value; }
        }

        public override string ToString()
        {
            return texto ?? (value == null ? "" : value.ToString());
        }
    }

    public class FieldCollection : IEnumerable
    {
        private readonly SortedDictionary<int, Field> fields = new SortedDictionary<int, Field>();

        public void Add(int fieldNumber, string value)
        {
            fields[fieldNumber] = new Field(fieldNumber, value);
        }

        public void Add(int fieldNumber, Message value)
        {
            fields[fieldNumber] = new Field(fieldNumber, value);
        }

        internal void Add(int fieldNumber, Message value, string texto)
        {
            fields[fieldNumber] = new Field(fieldNumber, value, texto);
        }

        /// <summary>
        /// Campo ausente dá null.
        /// </summary>
        public Field this[int fieldNumber]
        {
            get { return fields.TryGetValue(fieldNumber, out Field f) ? f : null; }
        }

        public IEnumerator GetEnumerator()
        {
            return fields.Values.GetEnumerator();
        }
    }

    public class Message
    {
        private readonly FieldCollection fields = new FieldCollection();

        public FieldCollection Fields
        {
            get { return fields; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("{");
            foreach (Field f in fields)
            {
                if (sb.Length > 1)
                    sb.Append(", ");
                sb.AppendFormat("{0}={1}", f.FieldNumber, f.Value is Message ? f.Value.ToString() : "\"" + f.Value + "\"");
            }
            return sb.Append("}").ToString();
        }
    }

    /// <summary>
    /// Recebe os bytes formatados de uma mensagem.
    /// </summary>
    public class FormatterContext
    {
        private readonly List<byte> buffer;

        public FormatterContext(int bufferSize)
        {
            buffer = new List<byte>(bufferSize);
        }

        internal void Write(string data)
        {
            buffer.AddRange(FrameworkEncoding.GetInstance().Encoding.GetBytes(data));
        }

        public void Clear()
        {
            buffer.Clear();
        }

        public string GetDataAsString()
        {
            return FrameworkEncoding.GetInstance().Encoding.GetString(buffer.ToArray());
        }
    }

    /// <summary>
    /// Guarda os bytes recebidos; o formatador consome o que interpretou.
    /// </summary>
    public class ParserContext
    {
        private readonly List<byte> buffer;

        public ParserContext(int bufferSize)
        {
            buffer = new List<byte>(bufferSize);
        }

        public void Write(string data)
        {
            buffer.AddRange(FrameworkEncoding.GetInstance().Encoding.GetBytes(data));
        }

        public void Clear()
        {
            buffer.Clear();
        }

        internal string GetDataAsString()
        {
            return FrameworkEncoding.GetInstance().Encoding.GetString(buffer.ToArray());
        }

        internal void Consumed(string data)
        {
            buffer.RemoveRange(0, Math.Min(buffer.Count, FrameworkEncoding.GetInstance().Encoding.GetByteCount(data)));
        }
    }
}

namespace Trx.Utilities
{
    public class FrameworkEncoding
    {
        private static readonly FrameworkEncoding instance = new FrameworkEncoding();
        private Encoding encoding = Encoding.ASCII;

        public static FrameworkEncoding GetInstance()
        {
            return instance;
        }

        public Encoding Encoding
        {
            get { return encoding; }
            set { encoding = value; }
        }
    }
}
