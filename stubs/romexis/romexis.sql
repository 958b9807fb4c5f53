-- Stands in for the Romexis imaging database, which is third-party and not available here.
-- A plain schema made up for the tests (not Romexis's own): patients, and their images with a
-- capture date, the time of day packed as HHMMSSfff, a type and the file path as stored on the
-- imaging host. make_images.py writes the files under images/; 0001/103.dcm is missing on purpose.
-- Load as the MariaDB root user: mariadb < romexis.sql (drops and re-creates the database).
DROP DATABASE IF EXISTS romexis;
CREATE DATABASE romexis CHARACTER SET utf8mb4;
USE romexis;

CREATE TABLE patients (
  patient_id  INT PRIMARY KEY,
  first_name  VARCHAR(64) NOT NULL,
  last_name   VARCHAR(64) NOT NULL,
  birth_date  DATE NULL,
  sex         CHAR(1) NULL
);

CREATE TABLE images (
  image_id     INT PRIMARY KEY,
  patient_id   INT NOT NULL,
  capture_date DATE NOT NULL,
  capture_time INT NULL,
  image_type   VARCHAR(16) NOT NULL,
  file_path    VARCHAR(255) NOT NULL,
  FOREIGN KEY (patient_id) REFERENCES patients (patient_id)
);

INSERT INTO patients VALUES
  (1, 'Ana',   'Novak',  '1980-04-12', 'F'),
  (2, 'Marko', 'Horvat', NULL,         'M'),
  (3, 'Eva',   'Kranjc', '1992-09-30', 'F');

INSERT INTO images VALUES
  (101, 1, '2024-03-05', 101502000, 'PANORAMIC', 'C:\\RomexisData\\Images\\0001\\101.dcm'),
  (102, 1, '2024-03-05', 103000000, 'PHOTO',     'C:/RomexisData/Images/0001/102.png'),
  (103, 1, '2023-11-20', NULL,      'INTRAORAL', 'C:\\RomexisData\\Images\\0001\\103.dcm'),
  (201, 2, '2024-06-11', 142233500, 'INTRAORAL', 'C:\\RomexisData\\Images\\0002\\201.dcm');

-- The read-only account the tests and the README's example settings use.
CREATE USER IF NOT EXISTS 'elretix'@'localhost' IDENTIFIED BY 'elretix';
CREATE USER IF NOT EXISTS 'elretix'@'127.0.0.1' IDENTIFIED BY 'elretix';
GRANT SELECT ON romexis.* TO 'elretix'@'localhost', 'elretix'@'127.0.0.1';
