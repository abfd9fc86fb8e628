using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Microsoft.Data.Sqlite;
using Trx.Messaging;
using Trx.Messaging.Iso8583;

namespace concentrador
{
    /// <summary>
    /// Concentrador das transações ISO 8583 do walkisotranslator: responde as sondas
    /// administrativas e grava as transações num banco SQLite. O banco vem da connection string
    /// "concentrador" do config do programa; sem ela, é o arquivo concentrador.db ao lado do
    /// programa. O esquema é o concentrador.sql que acompanha a biblioteca.
    /// </summary>
    public class concentradorTransacoes
    {
        private static readonly object trava = new object();
        // bancos em que o esquema já foi aplicado neste processo
        private static readonly HashSet<string> bancosComEsquema = new HashSet<string>();

        private SqliteConnection AbreConexao()
        {
            ConnectionStringSettings cs = ConfigurationManager.ConnectionStrings["concentrador"];
            string conexao = (cs != null && cs.ConnectionString != "") ? cs.ConnectionString
                : "Data Source=" + Path.Combine(AppContext.BaseDirectory, "concentrador.db");
            SqliteConnection con = new SqliteConnection(conexao);
            con.Open();
            lock (trava)
            {
                if (!bancosComEsquema.Contains(conexao))
                {
                    string esquema = Path.Combine(Path.GetDirectoryName(typeof(concentradorTransacoes).Assembly.Location), "concentrador.sql");
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = File.ReadAllText(esquema);
                        cmd.ExecuteNonQuery();
                    }
                    bancosComEsquema.Add(conexao);
                }
            }
            return con;
        }

        private static string Campo(Message message, int numero)
        {
            Field f = message.Fields[numero];
            return f == null ? null : f.ToString();
        }

        /// <summary>
        /// Resposta da sonda administrativa (gerência de rede): MTI da resposta, campos da
        /// requisição ecoados e campo 39 "00".
        /// </summary>
        public Iso8583Message RespondeSonda(Iso8583Message message)
        {
            Iso8583Message resposta = new Iso8583Message(message.MessageTypeIdentifier + 10);
            foreach (Field f in message.Fields)
            {
                if (f.Value is Message)
                    resposta.Fields.Add(f.FieldNumber, (Message)f.Value);
                else
                    resposta.Fields.Add(f.FieldNumber, f.ToString());
            }
            resposta.Fields.Add(39, "00");
            return resposta;
        }

        /// <summary>
        /// Grava a requisição antes do envio ao autorizador.
        /// </summary>
        public void GravaTransacao(Iso8583Message message, int status)
        {
            Executa("INSERT INTO transacao (mti, nsu, terminal, valor, status, datahora) VALUES ($mti, $nsu, $terminal, $valor, $status, $datahora)",
                message, status, null);
        }

        /// <summary>
        /// apenasDetalhe false: atualiza a última transação do NSU e terminal com o status e o código
        /// de resposta (campo 39) da resposta; true: grava a mensagem na tabela de detalhe.
        /// </summary>
        public void AtualizaTransacao(Iso8583Message message, int status, bool apenasDetalhe)
        {
            if (apenasDetalhe)
                Executa("INSERT INTO transacao_detalhe (mti, nsu, terminal, valor, status, mensagem, datahora) VALUES ($mti, $nsu, $terminal, $valor, $status, $mensagem, $datahora)",
                    message, status, message.ToString());
            else
                Executa("UPDATE transacao SET status = $status, codigoresposta = $codigoresposta WHERE id = (SELECT MAX(id) FROM transacao WHERE nsu = $nsu AND terminal = $terminal)",
                    message, status, null);
        }

        private void Executa(string sql, Iso8583Message message, int status, string mensagem)
        {
            using (SqliteConnection con = AbreConexao())
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$mti", message.MessageTypeIdentifier.ToString("D4"));
                cmd.Parameters.AddWithValue("$nsu", (object)Campo(message, 11) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$terminal", (object)Campo(message, 41) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$valor", (object)Campo(message, 4) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$codigoresposta", (object)Campo(message, 39) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$status", status);
                cmd.Parameters.AddWithValue("$mensagem", (object)mensagem ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$datahora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
