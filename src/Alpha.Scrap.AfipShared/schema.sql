-- Facturas and permisos de embarque that the program closes at AFIP.
-- nextaction: 0 Try (new row), 1 Retry, 2 ActionRequired, 3 Done.
CREATE TABLE IF NOT EXISTS facturas (
    id serial PRIMARY KEY,
    puntoventa int NOT NULL,
    nrofactura int NOT NULL,
    nextaction int NOT NULL DEFAULT 0,
    lastattempt timestamp,
    resultmessage text,
    UNIQUE (puntoventa, nrofactura)
);

CREATE TABLE IF NOT EXISTS permisos (
    id serial PRIMARY KEY,
    nropermiso text NOT NULL UNIQUE,
    nextaction int NOT NULL DEFAULT 0,
    lastattempt timestamp,
    resultmessage text
);

-- Which facturas belong to which permiso: written by whoever issues the facturas.
CREATE TABLE IF NOT EXISTS permisofacturas (
    permisoid int NOT NULL REFERENCES permisos (id),
    facturaid int NOT NULL REFERENCES facturas (id),
    PRIMARY KEY (permisoid, facturaid)
);
