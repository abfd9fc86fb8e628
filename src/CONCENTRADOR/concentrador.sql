-- Esquema do concentrador de transações, aplicado quando o banco é aberto pela primeira vez.
CREATE TABLE IF NOT EXISTS transacao (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    mti TEXT NOT NULL,
    nsu TEXT,
    terminal TEXT,
    valor TEXT,
    status INTEGER NOT NULL,
    codigoresposta TEXT,
    datahora TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS ix_transacao_nsu_terminal ON transacao (nsu, terminal);

CREATE TABLE IF NOT EXISTS transacao_detalhe (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    mti TEXT NOT NULL,
    nsu TEXT,
    terminal TEXT,
    valor TEXT,
    status INTEGER NOT NULL,
    mensagem TEXT NOT NULL,
    datahora TEXT NOT NULL
);
