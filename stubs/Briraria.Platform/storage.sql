-- Stand-in storage tables (see Storage.cs).
CREATE TABLE IF NOT EXISTS documents (
    id bigint PRIMARY KEY,
    title text,
    file_key text,
    file_name text,
    file_contenttype text
);

CREATE TABLE IF NOT EXISTS storedfiles (
    key text PRIMARY KEY,
    content bytea NOT NULL
);

CREATE TABLE IF NOT EXISTS orders (
    id bigint PRIMARY KEY,
    number text,
    customer text
);

CREATE TABLE IF NOT EXISTS orderlines (
    id bigint PRIMARY KEY,
    orderid bigint NOT NULL REFERENCES orders (id) ON DELETE CASCADE,
    product text,
    quantity bigint NOT NULL
);
