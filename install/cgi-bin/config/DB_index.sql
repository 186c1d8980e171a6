-- DB_index (MariaDB): the server's index of candidate warehouses and repositories, PTM types and
-- modifications, fixed and terminal modifications, installed patches.
-- Load with: mariadb -h127.0.0.1 -uroot < DB_index.sql
-- One statement per line group, each ending a line with ";". Loading it again changes nothing.
-- Each candidate warehouse is a database of its own with MyISAM tables (a folder of table files
-- under the data directory), registered here in db_info and db_by_ptm.
-- Ids and masses are those of core.sql. Mass differences: monoisotopic, average (Da).

CREATE DATABASE IF NOT EXISTS DB_index;

USE DB_index;

CREATE TABLE IF NOT EXISTS db_info (
    id INT NOT NULL AUTO_INCREMENT,
    db_name VARCHAR(64) NOT NULL,
    description TEXT,
    organism VARCHAR(255),
    strain VARCHAR(255),
    annotated_by VARCHAR(255),
    basic_seq INT NOT NULL DEFAULT 0,
    protein_forms INT NOT NULL DEFAULT 0,
    size DOUBLE NOT NULL DEFAULT 0,
    last_update DATE NOT NULL,
    PRIMARY KEY (id),
    UNIQUE KEY (db_name)
);

CREATE TABLE IF NOT EXISTS ptm_type (
    id INT NOT NULL AUTO_INCREMENT,
    description VARCHAR(255) NOT NULL,
    color VARCHAR(8) NOT NULL,
    simple_desc VARCHAR(64) NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS db_by_ptm (
    id INT NOT NULL AUTO_INCREMENT,
    DB_ID INT NOT NULL,
    PTM_type INT NOT NULL,
    count INT NOT NULL DEFAULT 0,
    PRIMARY KEY (id),
    KEY (DB_ID)
);

CREATE TABLE IF NOT EXISTS ptm_info (
    id INT NOT NULL,
    name VARCHAR(255) NOT NULL,
    tier INT NOT NULL DEFAULT 1,
    ptm_type INT NOT NULL,
    monoMass DOUBLE NOT NULL,
    avgMass DOUBLE NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS patch_info (
    id INT NOT NULL,
    name VARCHAR(255) NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS pufhome (
    db_name VARCHAR(64) NOT NULL,
    description TEXT,
    PRIMARY KEY (db_name)
);

CREATE TABLE IF NOT EXISTS fixed_mod_info (
    id INT NOT NULL AUTO_INCREMENT,
    pretty_name VARCHAR(255) NOT NULL,
    amino_acid CHAR(1) NOT NULL,
    monoMass DOUBLE NOT NULL,
    avgMass DOUBLE NOT NULL,
    simple_desc VARCHAR(64),
    PRIMARY KEY (id)
);

CREATE TABLE IF NOT EXISTS terminal_mod_info (
    id INT NOT NULL AUTO_INCREMENT,
    mod_name VARCHAR(255) NOT NULL,
    terminus VARCHAR(8) NOT NULL,
    monoMass DOUBLE NOT NULL,
    avMass DOUBLE NOT NULL,
    PRIMARY KEY (id)
);

INSERT IGNORE INTO ptm_type (id, description, color, simple_desc) VALUES
    (1, 'Acetylation', 'f00', 'acetylation'),
    (2, 'Phosphorylation', '00f', 'phosphorylation'),
    (3, 'Methylation', '0a0', 'methylation'),
    (4, 'Oxidation', 'f80', 'oxidation');

-- RESID modifications (id = RESID AA number).
INSERT IGNORE INTO ptm_info (id, name, tier, ptm_type, monoMass, avgMass) VALUES
    (37, 'O-phospho-L-serine', 1, 2, 79.966331, 79.9799),
    (38, 'O-phospho-L-threonine', 1, 2, 79.966331, 79.9799),
    (39, 'O4''-phospho-L-tyrosine', 1, 2, 79.966331, 79.9799),
    (41, 'N-acetyl-L-alanine', 1, 1, 42.010565, 42.0367),
    (55, 'N6-acetyl-L-lysine', 1, 1, 42.010565, 42.0367),
    (74, 'N6,N6,N6-trimethyl-L-lysine', 2, 3, 42.046950, 42.0797),
    (75, 'N6,N6-dimethyl-L-lysine', 2, 3, 28.031300, 28.0532),
    (76, 'N6-methyl-L-lysine', 1, 3, 14.015650, 14.0266),
    (581, 'L-methionine (S)-sulfoxide', 2, 4, 15.994915, 15.9994);

INSERT IGNORE INTO fixed_mod_info (id, pretty_name, amino_acid, monoMass, avgMass, simple_desc) VALUES
    (1, 'Carbamidomethyl cysteine', 'C', 57.021464, 57.0513, 'carbamidomethyl'),
    (2, 'Carboxymethyl cysteine', 'C', 58.005479, 58.0361, 'carboxymethyl');

INSERT IGNORE INTO terminal_mod_info (id, mod_name, terminus, monoMass, avMass) VALUES
    (1, 'N-terminal acetylation', 'N', 42.010565, 42.0367);

INSERT IGNORE INTO patch_info (id, name) VALUES (1, 'core_1');
