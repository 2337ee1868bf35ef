-- Stand-in for the ERP's Oracle database, on PostgreSQL: the tables and columns that the SQL in
-- src/ names, in their owners' schemas (the FIN_VW_* views are plain tables here), DUAL, the
-- sequences, the import packages CUS_PCK_IMPFIN and CUS_PCK_IMPCON as PL/pgSQL functions in schemas
-- of those names, and seed rows. stubs/run.sh loads it into a new database whose search_path spans
-- the owners, so that UsaOwner true and false both work.

CREATE SCHEMA mgglo;
CREATE SCHEMA mgcon;
CREATE SCHEMA mgcustom;
CREATE SCHEMA mgfin;
CREATE SCHEMA mgven;
CREATE SCHEMA mgest;
CREATE SCHEMA cus_pck_impfin;
CREATE SCHEMA cus_pck_impcon;

CREATE TABLE mgglo.dual (dummy varchar(1));
INSERT INTO mgglo.dual VALUES ('X');

CREATE SEQUENCE mgglo.glo_seq_anexo;
-- New codes that the integration stand-in gives out; they start past the seed rows.
CREATE SEQUENCE mgglo.glo_seq_acaomovimento START 1000;
CREATE SEQUENCE mgglo.glo_seq_transacao START 1000;
CREATE SEQUENCE mgven.ven_seq_notafiscal START 1000;
CREATE SEQUENCE mgfin.fin_seq_contaspagar START 1000;
CREATE SEQUENCE mgfin.fin_seq_movimento START 1000;
CREATE SEQUENCE mgcon.con_seq_lancamento START 1000;
CREATE SEQUENCE mgcustom.cus_seq_impfin;
CREATE SEQUENCE mgcustom.cus_seq_impcon;

CREATE TABLE mgglo.glo_municipio (
    mun_in_codigo integer PRIMARY KEY,
    uf_st_sigla varchar(2),
    mun_st_nome varchar(100)
);

CREATE TABLE mgglo.glo_projetos (
    pro_tab_in_codigo integer,
    pro_pad_in_codigo integer,
    pro_in_reduzido integer,
    pro_ide_st_codigo varchar(30)
);

CREATE TABLE mgglo.glo_anexo (
    anx_in_sequencial integer PRIMARY KEY,
    anx_st_nometabela varchar(30),
    anx_st_chavepk varchar(100),
    anx_st_form varchar(100),
    anx_bo_publico varchar(1),
    anx_bl_arquivo bytea,
    anx_st_nome varchar(255),
    anx_st_descricao varchar(255)
);

CREATE TABLE mgcon.con_centro_custo (
    cus_tab_in_codigo integer,
    cus_pad_in_codigo integer,
    cus_in_reduzido integer,
    cus_ide_st_codigo varchar(30)
);

CREATE TABLE mgcon.con_lancamento (
    org_tab_in_codigo integer,
    org_pad_in_codigo integer,
    org_in_codigo integer,
    org_tau_st_codigo varchar(1),
    lan_tab_in_codigo integer,
    lan_seq_in_codigo integer,
    lan_in_codigo integer,
    acaom_in_sequencia integer
);

CREATE TABLE mgest.est_produtos (
    pro_tab_in_codigo integer,
    pro_pad_in_codigo integer,
    pro_in_codigo integer,
    pro_st_descricao varchar(100),
    uni_st_unidade varchar(10),
    ncm_in_codigo bigint,
    cos_in_codigo integer
);

CREATE TABLE mgest.est_produtoclasse (
    pro_tab_in_codigo integer,
    pro_pad_in_codigo integer,
    pro_in_codigo integer,
    apl_tab_in_codigo integer,
    apl_pad_in_codigo integer,
    apl_in_codigo integer,
    tpc_st_classe varchar(10)
);

CREATE TABLE mgven.ven_notafiscal (
    org_tab_in_codigo integer,
    org_pad_in_codigo integer,
    org_in_codigo integer,
    org_tau_st_codigo varchar(1),
    seq_tab_in_codigo integer,
    seq_in_codigo integer,
    not_in_codigo integer,
    ser_st_codigo varchar(10),
    not_in_numero integer,
    acaom_in_sequencia integer
);

CREATE TABLE mgfin.fin_vw_contasreceber (
    acaom_in_sequencia integer,
    fre_in_numero integer,
    mov_st_documento varchar(30),
    mov_st_parcela varchar(10),
    mov_dt_prorrogado date,
    mov_re_valor numeric(15, 2)
);

CREATE TABLE mgfin.fin_vw_baixascre (
    oriacaom_in_sequencia integer,
    bxmov_st_documento varchar(30),
    bxmov_st_parcela varchar(10),
    bxmov_dt_datadocto date,
    bxmov_re_valor numeric(15, 2),
    saldo_ate_momento numeric(15, 2)
);

CREATE TABLE mgfin.fin_vw_contaspagar (
    org_tab_in_codigo integer,
    org_pad_in_codigo integer,
    org_in_codigo integer,
    org_tau_st_codigo varchar(1),
    fil_in_codigo integer,
    agn_tab_in_codigo integer,
    agn_pad_in_codigo integer,
    agn_in_codigo integer,
    agn_tau_st_codigo varchar(1),
    fpa_in_numero integer,
    cpa_in_ap integer,
    acaom_in_sequencia integer
);

CREATE TABLE mgfin.fin_movimento (
    org_in_codigo integer,
    acaom_in_sequencia integer,
    mov_seq_in_codigo integer,
    mov_in_numlancto integer
);

-- Import rows: one per invoice or entry of a user and machine, with the lines staged for it.
CREATE TABLE mgcustom.cus_tb_imp_fatfin (
    ftf_in_sequencial integer PRIMARY KEY,
    usu_in_codigo integer,
    comp_st_nome varchar(100),
    ftf_ch_tipoimp varchar(1),
    ftf_st_linhas text[],
    ftf_st_xml text,
    ftf_st_request text,
    ftf_st_response text,
    ftf_ch_integra varchar(1),
    ftf_st_mensagem text,
    org_in_codigo integer,
    acaom_in_sequencia integer
);

CREATE TABLE mgcustom.cus_tb_imp_lctcon (
    lcn_in_sequencial integer PRIMARY KEY,
    usu_in_codigo integer,
    comp_st_nome varchar(100),
    lcn_st_tipo varchar(10),
    lcn_st_linhas text[],
    lcn_st_xml text,
    lcn_st_request text,
    lcn_st_response text,
    lcn_ch_integra varchar(1),
    lcn_st_mensagem text,
    org_in_codigo integer,
    lan_seq_in_codigo integer,
    lan_in_codigo integer
);

-- Sequencial 0 opens a new import row holding the line; any other appends the line to that row.
CREATE FUNCTION cus_pck_impfin.f_get_csvfat(psequencial integer, plinha text, ptipoimp text, pusuario integer, pcomputador text)
RETURNS integer LANGUAGE plpgsql AS $$
DECLARE
    vsequencial integer := psequencial;
BEGIN
    IF vsequencial = 0 THEN
        vsequencial := nextval('mgcustom.cus_seq_impfin');
        INSERT INTO mgcustom.cus_tb_imp_fatfin (ftf_in_sequencial, usu_in_codigo, comp_st_nome, ftf_ch_tipoimp, ftf_st_linhas)
        VALUES (vsequencial, pusuario, pcomputador, ptipoimp, ARRAY[plinha]);
    ELSE
        UPDATE mgcustom.cus_tb_imp_fatfin SET ftf_st_linhas = array_append(ftf_st_linhas, plinha)
        WHERE ftf_in_sequencial = vsequencial AND usu_in_codigo = pusuario AND comp_st_nome = pcomputador;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Importação [%] não encontrada.', vsequencial;
        END IF;
    END IF;
    RETURN vsequencial;
END $$;

-- The header values come from fields 1, 2, 3, 4 and 8 of the first line (FatFaturaView.ToString).
CREATE FUNCTION cus_pck_impfin.p_set_xmlfat(psequencial integer, pusuario integer, pcomputador text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    UPDATE mgcustom.cus_tb_imp_fatfin SET ftf_st_xml = xmlelement(name "Fatura",
            xmlattributes(split_part(ftf_st_linhas[1], ';', 1) AS "OPERACAO", ftf_ch_tipoimp AS "TIPOIMP"),
            xmlelement(name "AGN_TAU_ST_CODIGO", split_part(ftf_st_linhas[1], ';', 2)),
            xmlelement(name "AGN_IN_CODIGO", split_part(ftf_st_linhas[1], ';', 3)),
            xmlelement(name "FPA_IN_NUMERO", split_part(ftf_st_linhas[1], ';', 4)),
            xmlelement(name "FIL_IN_CODIGO", split_part(ftf_st_linhas[1], ';', 8)),
            (SELECT xmlagg(xmlelement(name "Linha", l) ORDER BY n) FROM unnest(ftf_st_linhas) WITH ORDINALITY AS t(l, n)))::text
    WHERE ftf_in_sequencial = psequencial AND usu_in_codigo = pusuario AND comp_st_nome = pcomputador;
END $$;

-- Appends the line to the newest row of this user, machine and type not integrated yet, or opens one.
CREATE FUNCTION cus_pck_impcon.f_get_csvlct(ptipo text, plinha text, pusuario integer, pcomputador text)
RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    vsequencial integer;
BEGIN
    SELECT max(lcn_in_sequencial) INTO vsequencial FROM mgcustom.cus_tb_imp_lctcon
    WHERE usu_in_codigo = pusuario AND comp_st_nome = pcomputador AND lcn_st_tipo = ptipo AND lcn_ch_integra IS NULL;
    IF vsequencial IS NULL THEN
        vsequencial := nextval('mgcustom.cus_seq_impcon');
        INSERT INTO mgcustom.cus_tb_imp_lctcon (lcn_in_sequencial, usu_in_codigo, comp_st_nome, lcn_st_tipo, lcn_st_linhas)
        VALUES (vsequencial, pusuario, pcomputador, ptipo, ARRAY[plinha]);
    ELSE
        UPDATE mgcustom.cus_tb_imp_lctcon SET lcn_st_linhas = array_append(lcn_st_linhas, plinha) WHERE lcn_in_sequencial = vsequencial;
    END IF;
    RETURN vsequencial::text;
END $$;

CREATE FUNCTION cus_pck_impcon.p_set_xmllct(psequencial integer, pusuario integer, pcomputador text)
RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    UPDATE mgcustom.cus_tb_imp_lctcon SET lcn_st_xml = xmlelement(name "Lancamento", xmlattributes(lcn_st_tipo AS "TIPO"),
            (SELECT xmlagg(xmlelement(name "Linha", l) ORDER BY n) FROM unnest(lcn_st_linhas) WITH ORDINALITY AS t(l, n)))::text
    WHERE lcn_in_sequencial = psequencial AND usu_in_codigo = pusuario AND comp_st_nome = pcomputador;
END $$;

-- Seed rows
INSERT INTO mgglo.glo_municipio VALUES
    (3304557, 'RJ', 'Rio de Janeiro'),
    (3303302, 'RJ', 'Niterói'),
    (3509502, 'SP', 'Campinas'),
    (3548500, 'SP', 'Santos');

INSERT INTO mgglo.glo_projetos VALUES (57, 1, 10, '01.001');
INSERT INTO mgcon.con_centro_custo VALUES (2, 1, 20, '1.1.001');

INSERT INTO mgest.est_produtos VALUES
    (100, 1, 1001, 'Consultoria', 'HR', 0, 1701),
    (100, 1, 1002, 'Licença de software', 'UN', 85232000, 107),
    (100, 1, 1003, 'Produto sem classe', 'UN', 0, 0),
    (100, 1, 1004, 'Suporte', 'HR', NULL, NULL);
INSERT INTO mgest.est_produtoclasse VALUES
    (100, 1, 1001, 308, 1, 1, 'S'),
    (100, 1, 1002, 308, 1, 1, 'P'),
    (100, 1, 1004, 308, 1, 1, 'S');

-- A sales invoice already in the ERP (PKMega 53;1;1;G;54;1;500), its instalments and a payment.
INSERT INTO mgven.ven_notafiscal VALUES (53, 1, 1, 'G', 54, 1, 500, '1', 77, 900);
INSERT INTO mgfin.fin_vw_contasreceber VALUES
    (900, 77, 'NF77', '1', '2026-11-10', 600.00),
    (900, 77, 'NF77', '2', '2026-12-10', 400.00);
INSERT INTO mgfin.fin_vw_baixascre VALUES (900, 'NF77', '1', '2026-11-12', 600.00, 400.00);
