/*
 * Exercises the ISO 8583 path end to end. The CustomizedIso8583Ascii1987MessageFormatter turns
 * messages into ASCII text and back, translator converts between comma-delimited input, ISO 8583
 * and formatted strings, and XmlWALKISOTranslator rules forward requests to a fake authorizer on a
 * loopback TcpListener and answer the caller. The Formata and Interpreta helpers wrap the
 * formatter contexts, so the tests compare plain strings. Tests that reach the authorizer open the
 * listener on port 0, pass its real port into the rule XML and stop it in finally; Consulta then
 * reads concentrador.db to check what was recorded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BRIVONOR.TCPIP;
using BRIVONOR.UTIL;
using Microsoft.Data.Sqlite;
using Trx.Messaging;
using Trx.Messaging.Iso8583;
using Trx.Messaging.Iso8583.Simulator;
using Xunit;

namespace BRIVONOR.Tests
{
    public class ISO8583Tests
    {
        /// <summary>
        /// A single formatter instance serves every helper; its only state is the field table set
        /// in its constructor.
        /// </summary>
        private readonly CustomizedIso8583Ascii1987MessageFormatter formatter = new CustomizedIso8583Ascii1987MessageFormatter();

        private string Formata(Iso8583Message m)
        {
            // 2048 is only the starting capacity of the buffer, which grows, so longer messages
            // still fit.
            FormatterContext ctx = new FormatterContext(2048);
            formatter.Format(m, ref ctx);
            return ctx.GetDataAsString();
        }

        private Iso8583Message Interpreta(string dados)
        {
            ParserContext ctx = new ParserContext(2048);
            // The whole text is written before Parse, which treats it as one complete message and
            // throws MessagingException on short or malformed data.
            ctx.Write(dados);
            return (Iso8583Message)formatter.Parse(ref ctx);
        }

        [Fact]
        public void TranslatorConverteCommaDelimitedParaISO8583EDeVolta()
        {
            translator t = new translator();
            // Trace: index 1 "10.50" goes to field 4 as 000000001050, index 3 TERM1 goes to field
            // 41 left-padded with zeros, index 2 goes to field 35 without its leading ';' (21
            // characters, hence the LL prefix 21), and indexes 6 and 7 become subfields 1 and 2 of
            // field 63.
            string expression = "{i=0}{1=4}{2=35}{3=41}{4=11}{5=52}{s=63:6-1,7-2}";
            string iso = t.Converter(translator.TIPOPROTOCOLO.COMMADELIMITED, translator.TIPOPROTOCOLO.ISO8583,
                "0200,10.50,;1234567890123456=2512,TERM1,123456,25,AB,CD", expression, formatter);
            // Bitmap 1020000020801002 sets bits 4, 11, 35, 41, 52 and 63; bit 1 is clear, so no
            // secondary bitmap follows. Field 63 is LLL 014, then 01002AB and 02002CD: a two-digit
            // subfield number, a three-digit length, then the value.
            Assert.Equal("0200" + "1020000020801002" + "000000001050" + "123456" + "211234567890123456=2512" + "000TERM1" +
                "0000000027473100" + "014" + "01002AB" + "02002CD", iso);

            // An amount without decimals still gets two implied decimal places, so 10 becomes
            // 1000; below, 10.5 becomes 1050.
            Iso8583Message semDecimais = Interpreta(t.Converter(translator.TIPOPROTOCOLO.COMMADELIMITED, translator.TIPOPROTOCOLO.ISO8583,
                "0200,10", "{i=0}{1=4}", formatter));
            Assert.Equal("000000001000", semDecimais.Fields[4].ToString());
            Iso8583Message umDecimalEPinGrande = Interpreta(t.Converter(translator.TIPOPROTOCOLO.COMMADELIMITED, translator.TIPOPROTOCOLO.ISO8583,
                "0200,10.5,999999,9999", "{i=0}{1=4}{2=11}{3=52}", formatter));
            Assert.Equal("000000001050", umDecimalEPinGrande.Fields[4].ToString());
            // Field 52 is pinned to the translator's output for 9999, so any change in how that
            // field is built shows up here.
            Assert.Equal("0000019752694533", umDecimalEPinGrande.Fields[52].ToString());

            // MTI 210 is formatted with D4 as 0210.
            Iso8583Message resposta = new Iso8583Message(210);
            resposta.Fields.Add(39, "05");
            resposta.Fields.Add(4, "000000001050");
            Message sub = new Message();
            sub.Fields.Add(1, "NEGADA");
            resposta.Fields.Add(63, sub);
            // In the template {n} takes a field and {s=63:1} a subfield of 63; field 38, which is
            // absent from the message, comes out as a single space.
            string texto = t.Converter(translator.TIPOPROTOCOLO.ISO8583, translator.TIPOPROTOCOLO.FORMATTEDSTRING, Formata(resposta),
                "<erro> \"cod={39}\",\"valor={4}\",\"msg={s=63:1}\",\"aut={38}\"", formatter);
            Assert.Equal("<erro> \"cod=05\",\"valor=000000001050\",\"msg=NEGADA\",\"aut= \"", texto);

            // texto em 63 vai e volta como veio; o que também se lê como subcampos dá a sub-mensagem em {s=63:n}
            string comTexto = t.Converter(translator.TIPOPROTOCOLO.COMMADELIMITED, translator.TIPOPROTOCOLO.ISO8583,
                "0120,000126,TERM0001,10-10-2025", "{i=0}{1=11}{2=41}{3=63}", formatter);
            Assert.Equal("000126;10-10-2025", t.Converter(translator.TIPOPROTOCOLO.ISO8583, translator.TIPOPROTOCOLO.FORMATTEDSTRING,
                comTexto, "{11};{63}", formatter));
            // Adding 63 again replaces the sub-message with text, because the collection keeps one
            // field per number. After parsing, the text is read back as itself and, being a valid
            // subfield sequence, also as subfield 1 = AB.
            resposta.Fields.Add(63, "01002AB");
            Assert.Equal("01002AB;AB", t.Converter(translator.TIPOPROTOCOLO.ISO8583, translator.TIPOPROTOCOLO.FORMATTEDSTRING,
                Formata(resposta), "{63};{s=63:1}", formatter));
        }

        [Fact]
        public void TranslatorRecusaExpressionIncorreta()
        {
            // {x=4} has no recognised key; the exact message, including its leading and trailing
            // spaces, is part of what is checked.
            Exception e = Assert.ThrowsAny<Exception>(() => new translator().Converter(translator.TIPOPROTOCOLO.COMMADELIMITED,
                translator.TIPOPROTOCOLO.ISO8583, "0200,10", "{i=0}{x=4}", formatter));
            Assert.Equal(" Expression em formato incorreto ", e.Message);
        }

        /// <summary>
        /// The rule's expression maps the comma-delimited input ISO,MTI,amount,terminal,NSU: index
        /// 1 is the MTI, 2 goes to field 4, 3 to field 41 and 4 to field 11. retorno must already
        /// be XML-escaped because it sits in an attribute, and corpo becomes the element content.
        /// </summary>
        private static string RegraISO(int porta, string retorno, string timeout = "5000", string corpo = "")
        {
            return "<regra id=\"1\" tipo=\"walkisotranslator\" delimitador=\",\" indexdelimitado=\"0\" comparacaoparcial=\"false\" bufvalue=\"ISO\" ip=\"127.0.0.1\" porta=\"" + porta +
                "\" timeout=\"" + timeout + "\" expression=\"{i=1}{2=4}{3=41}{4=11}\" headertamanho=\"false\" isadministrative=\"false\" retorno=\"" + retorno + "\">" + corpo + "</regra>";
        }

        private static object Consulta(string sql, string nsu)
        {
            // A new connection to the database file in the test output folder is opened for each
            // query. $nsu is bound as a parameter, and ExecuteScalar returns the first column of
            // the first row; SQLite counts come back as long.
            using (SqliteConnection con = new SqliteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "concentrador.db")))
            {
                con.Open();
                SqliteCommand cmd = con.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$nsu", nsu);
                return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void WalkisotranslatorEnviaAoAutorizadorGravaERespondeORetorno()
        {
            // A random NSU limits the query at the end to this run's rows, as long as no earlier
            // run drew the same value.
            string nsu = new Random().Next(100000, 999999).ToString();
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // autoriza(code) builds a handler for the fake authorizer. It parses the request,
            // answers with MTI plus 10 (200 gives 210), echoes fields 11 and 41, sets 39 to the
            // code and puts APROVADA in subfield 1 of field 63.
            Func<string, Func<string, string>> autoriza = codigo => req =>
            {
                Iso8583Message m = Interpreta(req);
                Iso8583Message r = new Iso8583Message(m.MessageTypeIdentifier + 10);
                r.Fields.Add(11, m.Fields[11].ToString());
                r.Fields.Add(41, m.Fields[41].ToString());
                r.Fields.Add(39, codigo);
                Message sub = new Message();
                sub.Fields.Add(1, "APROVADA");
                r.Fields.Add(63, sub);
                return Formata(r);
            };
            try
            {
                WALKHost.EVENTOCLIENTGUI evento;
                string erros;
                string regra = RegraISO(((IPEndPoint)l.LocalEndpoint).Port,
                    "&lt;confirma&gt; &quot;cod={39}&quot;,&quot;msg={s=63:1}&quot;,&quot;bit=BIT1[DOK]&quot;,&quot;lista=SPLIT[xA@B]&quot;");
                // In the first round the authorizer answers 05, and its task is not awaited.
                Apoio.Autorizador(l, autoriza("05"));
                Apoio.Simula(regra, "ISO,0200,7.00,T1," + nsu, out evento, out erros);
                // o mesmo NSU de novo: só a última transação dele é atualizada
                Task<string> autorizador = Apoio.Autorizador(l, autoriza("00"));
                string resp = Apoio.Simula(regra, "ISO,0200,7.00,T1," + nsu, out evento, out erros);
                // The escaped retorno comes out unescaped, with {39} and {s=63:1} filled from the
                // 00 answer. The response ends with msgDisplay=OK, which the template does not
                // contain.
                Assert.Equal("<confirma> \"cod=00\",\"msg=APROVADA\",\"bit=1\",\"lista_0=A\",\"lista_1=B\",\"msgDisplay=OK\"", resp);
                Assert.Equal(WALKHost.EVENTOCLIENTGUI.DESCONECTADO, evento);
                // The task's result parses as the request that was sent: the 7.00 amount travels
                // as 000000000700, and terminal T1 is stored as 000000T1.
                Assert.Equal("000000000700", Interpreta(autorizador.Result).Fields[4].ToString());
                // Ordered by id, the first row for this NSU keeps status 0 with code 05 and the
                // second has 77 with 00, so the second answer did not change the first row.
                Assert.Equal("0/05,77/00", Consulta("SELECT group_concat(status || '/' || codigoresposta) FROM (SELECT * FROM transacao WHERE nsu = $nsu AND terminal = '000000T1' ORDER BY id)", nsu));
            }
            finally
            {
                l.Stop();
            }
        }

        [Fact]
        public void WalkisotranslatorAdministrativoRespondeASonda()
        {
            // Formatted, this probe is 0800, then primary bitmap 8020000000000000 (bits 1 and 11),
            // secondary bitmap 0400000000000000 (bit 70), then 000321 and 301.
            Iso8583Message sonda = new Iso8583Message(800);
            sonda.Fields.Add(11, "000321");
            sonda.Fields.Add(70, "301");
            WALKHost.EVENTOCLIENTGUI evento;
            string erros;
            // posini 0 and posfinal 4 select the first four characters, here 0800, to compare with
            // bufvalue; isadministrative marks the rule as the one that answers the probe.
            string regra = "<regra id=\"1\" tipo=\"walkisotranslator\" posini=\"0\" posfinal=\"4\" comparacaoparcial=\"false\" bufvalue=\"0800\" ip=\"127.0.0.1\" porta=\"1\" timeout=\"1000\" expression=\"\" headertamanho=\"false\" isadministrative=\"true\" retorno=\"\" />";
            string resp = Apoio.Simula(regra, Formata(sonda), out evento, out erros);
            // The reply echoes fields 11 and 70 with code 00 under MTI 810.
            Iso8583Message r = Interpreta(resp);
            Assert.Equal(810, r.MessageTypeIdentifier);
            Assert.Equal("00", r.Fields[39].ToString());
            Assert.Equal("000321", r.Fields[11].ToString());
            Assert.Equal("301", r.Fields[70].ToString());

            // uma sonda inválida não fica no mesmo objeto para a seguinte
            XmlWALKISOTranslator adm = new XmlWALKISOTranslator(Apoio.Regras(regra));
            string ret = "";
            // 0800XYZ passes the four-character match but is not a valid message and gives 41; the
            // valid probe right after, on the same object, still gives 0.
            Assert.Equal(41, adm.GeraRespostaAutorizador("0800XYZ", ref ret));
            Assert.Equal(0, adm.GeraRespostaAutorizador(Formata(sonda), ref ret));
        }

        [Fact]
        public void WalkisotranslatorReusadoNaoArrastaARespostaInvalidaNemRepeteARegra()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            try
            {
                // One translator object is reused, so the loop checks that a failed exchange does
                // not change the result of the next one.
                XmlWALKISOTranslator iso = new XmlWALKISOTranslator(Apoio.Regras(RegraISO(((IPEndPoint)l.LocalEndpoint).Port, "{39}", "300")));
                string ret = "";
                for (int i = 0; i < 2; i++)
                {
                    // Each round sets up a handler that answers XYZ, which is not ISO 8583; both
                    // rounds must give 44.
                    Apoio.Autorizador(l, req => "XYZ");
                    Assert.Equal(44, iso.GeraRespostaAutorizador("ISO,0200,7.00,T1,000002", ref ret));
                }
            }
            finally
            {
                l.Stop();
            }
        }

        [Fact]
        public void WalkisotranslatorSemRetornoGravaODetalheERespondeOCorpoDaRegra()
        {
            string nsu = new Random().Next(100000, 999999).ToString();
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The handler answers an empty string, yet the task still yields the request, so field
            // 11 can be checked.
            Task<string> autorizador = Apoio.Autorizador(l, req => "");
            try
            {
                WALKHost.EVENTOCLIENTGUI evento;
                string erros;
                // With an empty retorno, the reply is the rule body taken from the CDATA section,
                // without the line break that comes before it.
                string resp = Apoio.Simula(RegraISO(((IPEndPoint)l.LocalEndpoint).Port, "", "5000", "\r\n<![CDATA[<confirma> \"msg=ENVIADA\"]]>"),
                    "ISO,0220,7.00,T1," + nsu, out evento, out erros);
                Assert.Equal("<confirma> \"msg=ENVIADA\"", resp);
                Assert.Equal(nsu, Interpreta(autorizador.Result).Fields[11].ToString());
                // MTI 0220 must leave exactly one row in transacao_detalhe for this NSU.
                Assert.Equal(1L, Consulta("SELECT COUNT(*) FROM transacao_detalhe WHERE nsu = $nsu AND mti = '0220'", nsu));
            }
            finally
            {
                l.Stop();
            }
        }

        [Fact]
        public void WalkisotranslatorSemRespostaDoAutorizadorTerminaComCodigo42()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The handler gives null; with timeout 300, the response must be a single space, the
            // event ERRO and the error text for code 42.
            Apoio.Autorizador(l, req => null);
            try
            {
                WALKHost.EVENTOCLIENTGUI evento;
                string erros;
                string resp = Apoio.Simula(RegraISO(((IPEndPoint)l.LocalEndpoint).Port, "&lt;confirma&gt; &quot;cod={39}&quot;", "300"), "ISO,0200,7.00,T1,000001", out evento, out erros);
                Assert.Equal(" ", resp);
                Assert.Equal(WALKHost.EVENTOCLIENTGUI.ERRO, evento);
                // The expected text comes from TraduzCodigoErro on a translator built with an
                // empty string, so the check follows any change to that text.
                Assert.Equal(new XmlWALKISOTranslator("").TraduzCodigoErro(42), erros);
            }
            finally
            {
                l.Stop();
            }
        }
    }
}
