-- Core database (core.db, SQLite): modifications with their tiers and types, fixed and terminal
-- modifications, installed patches. Rebuild core.db from this file with python3:
-- python3 -c "import sqlite3; c=sqlite3.connect('core.db'); c.executescript(open('core.sql').read())"
-- Ids and masses are those of DB_index.sql. Mass differences: monoisotopic, average (Da).

CREATE TABLE ModificationType (
    Id INTEGER PRIMARY KEY,
    Description TEXT NOT NULL,
    color TEXT NOT NULL
);

CREATE TABLE Modification (
    Id INTEGER NOT NULL,
    ModificationSetId TEXT NOT NULL,
    Name TEXT NOT NULL,
    Tier INTEGER NOT NULL DEFAULT 1,
    ModificationTypeId INTEGER REFERENCES ModificationType(Id),
    PRIMARY KEY (ModificationSetId, Id)
);

CREATE TABLE fixed_mod_info (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    pretty_name TEXT NOT NULL,
    amino_acid TEXT NOT NULL,
    monoMass DOUBLE NOT NULL,
    avgMass DOUBLE NOT NULL,
    simple_desc TEXT
);

CREATE TABLE terminal_mod_info (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    mod_name TEXT NOT NULL,
    terminus TEXT NOT NULL,
    monoMass DOUBLE NOT NULL,
    avMass DOUBLE NOT NULL
);

CREATE TABLE patch_info (
    id INTEGER PRIMARY KEY,
    name TEXT NOT NULL
);

INSERT INTO ModificationType (Id, Description, color) VALUES (1, 'Acetylation', 'f00');
INSERT INTO ModificationType (Id, Description, color) VALUES (2, 'Phosphorylation', '00f');
INSERT INTO ModificationType (Id, Description, color) VALUES (3, 'Methylation', '0a0');
INSERT INTO ModificationType (Id, Description, color) VALUES (4, 'Oxidation', 'f80');

-- RESID AA0037 O-phospho-L-serine, AA0038 O-phospho-L-threonine, AA0039 O4'-phospho-L-tyrosine: +HPO3 79.966331, 79.9799
-- RESID AA0041 N-acetyl-L-alanine, AA0055 N6-acetyl-L-lysine: +C2H2O 42.010565, 42.0367
-- RESID AA0074/AA0075/AA0076 tri-, di-, monomethyl lysine: +CH2 x3, x2, x1 (42.046950, 28.031300, 14.015650)
-- RESID AA0581 L-methionine (S)-sulfoxide: +O 15.994915, 15.9994
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (37, 'RESID', 'O-phospho-L-serine', 1, 2);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (38, 'RESID', 'O-phospho-L-threonine', 1, 2);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (39, 'RESID', 'O4''-phospho-L-tyrosine', 1, 2);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (41, 'RESID', 'N-acetyl-L-alanine', 1, 1);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (55, 'RESID', 'N6-acetyl-L-lysine', 1, 1);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (74, 'RESID', 'N6,N6,N6-trimethyl-L-lysine', 2, 3);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (75, 'RESID', 'N6,N6-dimethyl-L-lysine', 2, 3);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (76, 'RESID', 'N6-methyl-L-lysine', 1, 3);
INSERT INTO Modification (Id, ModificationSetId, Name, Tier, ModificationTypeId) VALUES (581, 'RESID', 'L-methionine (S)-sulfoxide', 2, 4);

INSERT INTO fixed_mod_info (id, pretty_name, amino_acid, monoMass, avgMass, simple_desc) VALUES (1, 'Carbamidomethyl cysteine', 'C', 57.021464, 57.0513, 'carbamidomethyl');
INSERT INTO fixed_mod_info (id, pretty_name, amino_acid, monoMass, avgMass, simple_desc) VALUES (2, 'Carboxymethyl cysteine', 'C', 58.005479, 58.0361, 'carboxymethyl');

INSERT INTO terminal_mod_info (id, mod_name, terminus, monoMass, avMass) VALUES (1, 'N-terminal acetylation', 'N', 42.010565, 42.0367);

INSERT INTO patch_info (id, name) VALUES (1, 'core_1');
