-- Repository tables (MariaDB), run by MySqlPufHomeManager.CreatePufHome in a new database.
-- Its reader skips lines starting with "--", joins the other lines without a separator and runs
-- the text each time a line ends with ";": so no comment after code on a line, nothing after a
-- closing ";", and column lines are indented so that joined words stay apart.
-- InnoDB, so AddExperiment's transaction rolls back as a whole. The rows of one experiment hang
-- off it with ON DELETE CASCADE: deleting an experiment to add it again removes all of them.
-- Ids the manager reads back with LAST_INSERT_ID are AUTO_INCREMENT.
-- signalp and propep hold the text "True" or "False". A hit with a seqtag_score is a sequence tag hit.

CREATE TABLE project (
    ph_project_id INT NOT NULL AUTO_INCREMENT,
    title VARCHAR(255) NOT NULL,
    PRIMARY KEY (ph_project_id)
) ENGINE=InnoDB;

CREATE TABLE file (
    ph_file_id INT NOT NULL AUTO_INCREMENT,
    ph_project_id INT NOT NULL,
    path TEXT NOT NULL,
    PRIMARY KEY (ph_file_id),
    KEY (ph_project_id)
) ENGINE=InnoDB;

CREATE TABLE ms_ms_experiment (
    ph_ms_ms_experiment_id INT NOT NULL AUTO_INCREMENT,
    ph_file_id INT NOT NULL,
    ms_ms_experiment_hierarchy VARCHAR(255),
    exp INT NOT NULL,
    source TEXT,
    comment TEXT,
    fragmentation_method VARCHAR(16) NOT NULL,
    ion_type VARCHAR(32),
    PRIMARY KEY (ph_ms_ms_experiment_id),
    KEY (ph_file_id, exp)
) ENGINE=InnoDB;

CREATE TABLE observed_ions (
    ph_ms_ms_experiment_id INT NOT NULL,
    observed_ions_hierarchy VARCHAR(255),
    type VARCHAR(8) NOT NULL,
    ion_id INT NOT NULL,
    mz_monoisotopic DOUBLE,
    mz_average DOUBLE,
    mass_monoisotopic DOUBLE,
    mass_average DOUBLE,
    intensity DOUBLE,
    FOREIGN KEY (ph_ms_ms_experiment_id) REFERENCES ms_ms_experiment (ph_ms_ms_experiment_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE analysis (
    ph_analysis_id INT NOT NULL AUTO_INCREMENT,
    ph_ms_ms_experiment_id INT NOT NULL,
    analysis_hierarchy VARCHAR(255),
    search INT NOT NULL,
    type VARCHAR(32) NOT NULL,
    comment TEXT,
    PRIMARY KEY (ph_analysis_id),
    FOREIGN KEY (ph_ms_ms_experiment_id) REFERENCES ms_ms_experiment (ph_ms_ms_experiment_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE parameter_list (
    ph_analysis_id INT NOT NULL,
    tag VARCHAR(64) NOT NULL,
    value TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE modification_list (
    ph_analysis_id INT NOT NULL,
    list_type VARCHAR(8) NOT NULL,
    tag VARCHAR(255) NOT NULL,
    value TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE seq_tag (
    ph_analysis_id INT NOT NULL,
    tag_string TEXT NOT NULL,
    fragments_used TEXT,
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE results (
    ph_results_id INT NOT NULL AUTO_INCREMENT,
    ph_analysis_id INT NOT NULL,
    results_hierarchy VARCHAR(255),
    intact_id INT NOT NULL,
    legend TEXT,
    warning TEXT,
    PRIMARY KEY (ph_results_id),
    FOREIGN KEY (ph_analysis_id) REFERENCES analysis (ph_analysis_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE hit (
    ph_hit_id INT NOT NULL AUTO_INCREMENT,
    ph_results_id INT NOT NULL,
    hit_hierarchy VARCHAR(255),
    theoretical_mass DOUBLE,
    mass_difference_da DOUBLE,
    mass_difference_ppm DOUBLE,
    score_mcluckey DOUBLE,
    score_expected DOUBLE,
    score_p_score DOUBLE,
    score_lambda DOUBLE,
    score_z_score DOUBLE,
    sequence_length INT,
    hit_id INT NOT NULL,
    matching_frag_total INT,
    matching_gene_id INT,
    protein_form INT,
    description TEXT,
    basic_seq TEXT,
    signalp VARCHAR(5),
    propep VARCHAR(5),
    ms_resid TEXT,
    ms_format TEXT,
    ms_display TEXT,
    b_ion INT,
    c_ion INT,
    y_ion INT,
    z_ion INT,
    seqtag_score DOUBLE,
    PRIMARY KEY (ph_hit_id),
    FOREIGN KEY (ph_results_id) REFERENCES results (ph_results_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE other_scores (
    ph_hit_id INT NOT NULL,
    score VARCHAR(64) NOT NULL,
    value DOUBLE,
    FOREIGN KEY (ph_hit_id) REFERENCES hit (ph_hit_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE matching_fragments (
    ph_hit_id INT NOT NULL,
    matching_fragment_id INT NOT NULL,
    name VARCHAR(32) NOT NULL,
    theoretical_mass DOUBLE,
    mass_difference_da DOUBLE,
    mass_difference_ppm DOUBLE,
    FOREIGN KEY (ph_hit_id) REFERENCES hit (ph_hit_id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE matching_tag_list (
    ph_hit_id INT NOT NULL,
    matching_tag TEXT NOT NULL,
    FOREIGN KEY (ph_hit_id) REFERENCES hit (ph_hit_id) ON DELETE CASCADE
) ENGINE=InnoDB;
