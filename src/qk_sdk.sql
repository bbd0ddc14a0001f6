CREATE TABLE IF NOT EXISTS qk_sdk (
    type INT NOT NULL,
    user_id VARCHAR(64) NOT NULL PRIMARY KEY,
    user_name VARCHAR(255) NOT NULL UNIQUE,
    user_pwd VARCHAR(32) NOT NULL,
    mac_value VARCHAR(255),
    idfa_value VARCHAR(255)
);
