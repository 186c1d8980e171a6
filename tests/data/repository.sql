-- Repository file <name>.psph (SQLite): the twin of install/cgi-bin/config/pufhome_no_data.sql,
-- the same tables and columns. Integer columns are INTEGER (read back as Int64), masses and
-- scores DOUBLE, text TEXT; signalp and propep hold "True" or "False".
-- Make a repository file with python3:
-- python3 -c "import sqlite3; c=sqlite3.connect('r.psph'); c.executescript(open('repository.sql').read())"

CREATE TABLE project (
    ph_project_id INTEGER PRIMARY KEY,
    title TEXT NOT NULL
);

CREATE TABLE file (
    ph_file_id INTEGER PRIMARY KEY,
    ph_project_id INTEGER NOT NULL,
    path TEXT NOT NULL
);

CREATE TABLE ms_ms_experiment (
    ph_ms_ms_experiment_id INTEGER PRIMARY KEY,
    ph_file_id INTEGER NOT NULL,
    ms_ms_experiment_hierarchy TEXT,
    exp INTEGER NOT NULL,
    source TEXT,
    comment TEXT,
    fragmentation_method TEXT NOT NULL,
    ion_type TEXT
);

CREATE TABLE observed_ions (
    ph_ms_ms_experiment_id INTEGER NOT NULL,
    observed_ions_hierarchy TEXT,
    type TEXT NOT NULL,
    ion_id INTEGER NOT NULL,
    mz_monoisotopic DOUBLE,
    mz_average DOUBLE,
    mass_monoisotopic DOUBLE,
    mass_average DOUBLE,
    intensity DOUBLE,
    FOREIGN KEY (ph_ms_ms_experiment_id) REFERENCES ms_ms_experiment (ph_ms_ms_experiment_id) ON DELETE CASCADE
);

CREATE TABLE analysis (
    ph_analysis_id INTEGER PRIMARY KEY,
    ph_ms_ms_experiment_id INTEGER NOT NULL,
    analysis_hierarchy TEXT,
    search INTEGER NOT NULL,
    type TEXT NOT NULL,
    comment TEXT,
    FOREIGN KEY (ph_ms_ms_experiment_id) REFERENCES ms_ms_experiment (ph_ms_ms_experiment_id) ON DELETE CASCADE
);

CREATE TABLE parameter_list (
    ph_analysis_id INTEGER NOT NULL,
    tag TEXT NOT NULL,
    value TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
);

CREATE TABLE modification_list (
    ph_analysis_id INTEGER NOT NULL,
    list_type TEXT NOT NULL,
    tag TEXT NOT NULL,
    value TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
);

CREATE TABLE seq_tag (
    ph_analysis_id INTEGER NOT NULL,
    tag_string TEXT NOT NULL,
    fragments_used TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
);

CREATE TABLE results (
    ph_results_id INTEGER PRIMARY KEY,
    ph_analysis_id INTEGER NOT NULL,
    results_hierarchy TEXT,
    intact_id INTEGER NOT NULL,
    legend TEXT,
    warning TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
);

CREATE TABLE hit (
    ph_hit_id INTEGER PRIMARY KEY,
    ph_results_id INTEGER NOT NULL,
    hit_hierarchy TEXT,
    theoretical_mass DOUBLE,
    mass_difference_da DOUBLE,
    mass_difference_ppm DOUBLE,
    score_mcluckey DOUBLE,
    score_expected DOUBLE,
    score_p_score DOUBLE,
    score_lambda DOUBLE,
    score_z_score DOUBLE,
    sequence_length INTEGER,
    hit_id INTEGER NOT NULL,
    matching_frag_total INTEGER,
    matching_gene_id INTEGER,
    protein_form INTEGER,
    description TEXT,
    basic_seq TEXT,
    signalp TEXT,
    propep TEXT,
    ms_resid TEXT,
    ms_format TEXT,
    ms_display TEXT,
    b_ion INTEGER,
    c_ion INTEGER,
    y_ion INTEGER,
    z_ion INTEGER,
    seqtag_score DOUBLE,
    FOREIGN KEY (ph_results_id) REFERENCES results (ph_results_id) ON DELETE CASCADE
);

CREATE TABLE other_scores (
    ph_hit_id INTEGER NOT NULL,
    score TEXT NOT NULL,
    value DOUBLE,
    FOREIGN KEY (ph_hit_id) REFERENCES hit (ph_hit_id) ON DELETE CASCADE
);

CREATE TABLE matching_fragments (
    ph_hit_id INTEGER NOT NULL,
    matching_fragment_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    theoretical_mass DOUBLE,
    mass_difference_da DOUBLE,
    mass_difference_ppm DOUBLE,
    FOREIGN KEY (ph_hit_id) REFERENCES hit (ph_hit_id) ON DELETE CASCADE
);

CREATE TABLE matching_tag_list (
    ph_hit_id INTEGER NOT NULL,
    matching_tag TEXT NOT NULL,
    FOREIGN KEY (ph_hit_id) REFERENCES hit (ph_hit_id) ON DELETE CASCADE
);
