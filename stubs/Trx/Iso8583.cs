// Substituto da biblioteca Trx: mensagem ISO 8583 e formatador ISO 8583:1987 em ASCII.
using System;
using System.Linq;
using System.Text;
using Trx.Messaging;

namespace Trx.Messaging.Iso8583
{
    public class Iso8583Message : Message
    {
        private int messageTypeIdentifier;

        public Iso8583Message(int messageTypeIdentifier)
        {
            this.messageTypeIdentifier = messageTypeIdentifier;
        }

        /// <summary>
        /// The MTI is set only by the constructor in this stub and has no setter, unlike Trx's
        /// Iso8583Message, whose MessageTypeIdentifier can also be assigned after construction.
        /// </summary>
        public int MessageTypeIdentifier
        {
            get { return messageTypeIdentifier; }
        }

        public override string ToString()
        {
            return string.Format("MTI {0:D4} {1}", messageTypeIdentifier, base.ToString());
        }
    }

    /// <summary>
    /// Formata e interpreta mensagens ISO 8583 conforme a tabela de campos da classe derivada:
    /// cada definição é o tipo ("n", "an", "ans" ou "b" em hexadecimal), o prefixo de tamanho
    /// ("", "LL" ou "LLL") e o tamanho (fixo, ou máximo com prefixo). Os campos marcados como
    /// privados levam uma sub-mensagem: subcampos de 2 dígitos de número, 3 de tamanho e o valor.
    /// </summary>
    public class Iso8583MessageFormatter
    {
        protected string[] tipos = new string[129];
        protected string[] prefixos = new string[129];
        protected int[] tamanhos = new int[129];
        protected bool[] subMensagem = new bool[129];

        protected void Define(int campo, string tipo, string prefixo, int tamanho)
        {
            tipos[campo] = tipo;
            prefixos[campo] = prefixo;
            tamanhos[campo] = tamanho;
        }

        public virtual void Format(Message message, ref FormatterContext formatterContext)
        {
            Iso8583Message iso = message as Iso8583Message;
            if (iso == null)
                throw new MessagingException("A mensagem nao e ISO 8583");
            if (iso.MessageTypeIdentifier < 0 || iso.MessageTypeIdentifier > 9999)
                throw new MessagingException("MTI invalido: " + iso.MessageTypeIdentifier);

            StringBuilder dados = new StringBuilder();
            bool[] bits = new bool[129];
            foreach (Field f in iso.Fields)
            {
                if (f.FieldNumber < 2 || f.FieldNumber > 128 || tipos[f.FieldNumber] == null)
                    throw new MessagingException("Campo sem definicao: " + f.FieldNumber);
                bits[f.FieldNumber] = true;
                string valor = f.Value is Message ? FormataSubMensagem((Message)f.Value) : f.ToString();
                dados.Append(FormataCampo(f.FieldNumber, valor));
            }
            for (int i = 65; i <= 128; i++)
                bits[1] |= bits[i];

            formatterContext.Write(iso.MessageTypeIdentifier.ToString("D4") + Bitmap(bits, 1) +
                (bits[1] ? Bitmap(bits, 65) : "") + dados.ToString());
        }

        public virtual Message Parse(ref ParserContext parserContext)
        {
            string dados = parserContext.GetDataAsString();
            int pos = 0;
            try
            {
                Iso8583Message iso = new Iso8583Message(Convert.ToInt32(Le(dados, ref pos, 4, "n")));
                bool[] bits = new bool[129];
                LeBitmap(Le(dados, ref pos, 16, "b"), bits, 1);
                if (bits[1])
                    LeBitmap(Le(dados, ref pos, 16, "b"), bits, 65);
                for (int campo = 2; campo <= 128; campo++)
                {
                    if (!bits[campo])
                        continue;
                    if (tipos[campo] == null)
                        throw new MessagingException("Campo sem definicao: " + campo);
                    int tamanho = tamanhos[campo];
                    if (prefixos[campo] != "")
                    {
                        tamanho = Convert.ToInt32(Le(dados, ref pos, prefixos[campo].Length, "n"));
                        if (tamanho > tamanhos[campo])
                            throw new MessagingException("Tamanho invalido no campo " + campo);
                    }
                    string valor = Le(dados, ref pos, tamanho, tipos[campo]);
                    Message sub = subMensagem[campo] ? LeSubMensagem(valor) : null;
                    if (sub != null)
                        iso.Fields.Add(campo, sub, valor);
                    else
                        iso.Fields.Add(campo, valor);
                }
                parserContext.Consumed(dados.Substring(0, pos));
                return iso;
            }
            catch (MessagingException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new MessagingException("Dados ISO 8583 invalidos", e);
            }
        }

        private string FormataCampo(int campo, string valor)
        {
            string tipo = tipos[campo];
            if (valor.Length > tamanhos[campo])
                throw new MessagingException(string.Format("Valor longo demais para o campo {0}: {1}", campo, valor));
            if (prefixos[campo] == "")
                valor = tipo == "n" ? valor.PadLeft(tamanhos[campo], '0') : valor.PadRight(tamanhos[campo], ' ');
            Valida(campo, valor, tipo);
            if (prefixos[campo] != "")
                valor = valor.Length.ToString().PadLeft(prefixos[campo].Length, '0') + valor;
            return valor;
        }

        private static void Valida(int campo, string valor, string tipo)
        {
            foreach (char c in valor)
            {
                if ((tipo == "n" && !char.IsAsciiDigit(c)) || (tipo == "b" && !char.IsAsciiHexDigit(c)) || c > '\x7e' || c < ' ')
                    throw new MessagingException(string.Format("Valor invalido para o campo {0}: {1}", campo, valor));
            }
        }

        private static string Le(string dados, ref int pos, int tamanho, string tipo)
        {
            if (pos + tamanho > dados.Length)
                throw new MessagingException("Dados ISO 8583 incompletos");
            string valor = dados.Substring(pos, tamanho);
            Valida(0, valor, tipo);
            pos += tamanho;
            return valor;
        }

        private static string Bitmap(bool[] bits, int primeiro)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                int nibble = 0;
                for (int j = 0; j < 4; j++)
                    if (bits[primeiro + i * 4 + j])
                        nibble |= 8 >> j;
                sb.Append(nibble.ToString("X"));
            }
            return sb.ToString();
        }

        private static void LeBitmap(string hex, bool[] bits, int primeiro)
        {
            for (int i = 0; i < 16; i++)
            {
                int nibble = Convert.ToInt32(hex.Substring(i, 1), 16);
                for (int j = 0; j < 4; j++)
                    bits[primeiro + i * 4 + j] = (nibble & (8 >> j)) != 0;
            }
        }

        private static string FormataSubMensagem(Message sub)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Field f in sub.Fields)
            {
                string valor = f.ToString();
                if (f.FieldNumber < 0 || f.FieldNumber > 99 || valor.Length > 999)
                    throw new MessagingException("Subcampo invalido: " + f.FieldNumber);
                sb.Append(f.FieldNumber.ToString("D2")).Append(valor.Length.ToString("D3")).Append(valor);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Dá null quando o valor não é uma sequência completa de subcampos (campo de texto).
        /// O cabeçalho de cada subcampo (número e tamanho) só vale com 5 dígitos.
        /// </summary>
        private static Message LeSubMensagem(string valor)
        {
            Message sub = new Message();
            int pos = 0;
            while (pos < valor.Length)
            {
                if (pos + 5 > valor.Length || !valor.Substring(pos, 5).All(char.IsAsciiDigit))
                    return null;
                int tamanho = Convert.ToInt32(valor.Substring(pos + 2, 3));
                if (pos + 5 + tamanho > valor.Length)
                    return null;
                sub.Fields.Add(Convert.ToInt32(valor.Substring(pos, 2)), valor.Substring(pos + 5, tamanho));
                pos += 5 + tamanho;
            }
            return pos == 0 ? null : sub;
        }
    }
}

namespace Trx.Messaging.Iso8583.Simulator
{
    /// <summary>
    /// ISO 8583:1987 em ASCII: MTI de 4 dígitos, bitmaps em 16 caracteres hexadecimais, campos
    /// binários (52, 64, 96, 128) em hexadecimal; 60 a 63 levam sub-mensagens.
    /// </summary>
    public class CustomizedIso8583Ascii1987MessageFormatter : Iso8583MessageFormatter
    {
        public CustomizedIso8583Ascii1987MessageFormatter()
        {
            // campo:tipo:prefixo:tamanho
            string definicoes =
                "2:n:LL:19 3:n::6 4:n::12 5:n::12 6:n::12 7:n::10 8:n::8 9:n::8 10:n::8 11:n::6 12:n::6 " +
                "13:n::4 14:n::4 15:n::4 16:n::4 17:n::4 18:n::4 19:n::3 20:n::3 21:n::3 22:n::3 23:n::3 " +
                "24:n::3 25:n::2 26:n::2 27:n::1 28:an::9 29:an::9 30:an::9 31:an::9 32:n:LL:11 33:n:LL:11 " +
                "34:ans:LL:28 35:ans:LL:37 36:n:LLL:104 37:an::12 38:an::6 39:an::2 40:an::3 41:ans::8 " +
                "42:ans::15 43:ans::40 44:an:LL:25 45:an:LL:76 46:an:LLL:999 47:an:LLL:999 48:an:LLL:999 " +
                "49:an::3 50:an::3 51:an::3 52:b::16 53:n::16 54:an:LLL:120 55:ans:LLL:999 56:ans:LLL:999 " +
                "57:ans:LLL:999 58:ans:LLL:999 59:ans:LLL:999 60:ans:LLL:999 61:ans:LLL:999 62:ans:LLL:999 " +
                "63:ans:LLL:999 64:b::16 65:b::2 66:n::1 67:n::2 68:n::3 69:n::3 70:n::3 71:n::4 72:n::4 " +
                "73:n::6 74:n::10 75:n::10 76:n::10 77:n::10 78:n::10 79:n::10 80:n::10 81:n::10 82:n::12 " +
                "83:n::12 84:n::12 85:n::12 86:n::16 87:n::16 88:n::16 89:n::16 90:n::42 91:an::1 92:an::2 " +
                "93:an::5 94:an::7 95:an::42 96:b::16 97:an::17 98:ans::25 99:n:LL:11 100:n:LL:11 " +
                "101:ans:LL:17 102:ans:LL:28 103:ans:LL:28 104:ans:LLL:100 128:b::16";
            foreach (string d in definicoes.Split(' '))
            {
                string[] p = d.Split(':');
                Define(Convert.ToInt32(p[0]), p[1], p[2], Convert.ToInt32(p[3]));
            }
            for (int campo = 105; campo <= 127; campo++)
                Define(campo, "ans", "LLL", 999);
            for (int campo = 60; campo <= 63; campo++)
                subMensagem[campo] = true;
        }
    }
}
