#!/usr/bin/env python3
"""Writes the few small images the Romexis stand-in (romexis.sql) lists, under images/ next to
this script: 8x8 grey DICOM files (explicit VR little endian) and a PNG. One listed image
(0001/103.dcm) is left out on purpose: it stands for a file missing on disk."""
import os, struct, zlib

HERE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "images")
PIXELS = bytes((x * 32 + y * 4) & 0xFF for y in range(8) for x in range(8))


def element(group, elem, vr, value):
    if isinstance(value, str):
        value = value.encode("ascii")
        if len(value) % 2:
            value += b"\0" if vr == "UI" else b" "
    if vr in ("OB", "OW", "UN", "SQ", "UT"):
        return struct.pack("<HH2sHI", group, elem, vr.encode(), 0, len(value)) + value
    return struct.pack("<HH2sH", group, elem, vr.encode(), len(value)) + value


def us(v):
    return struct.pack("<H", v)


def dicom(path, name, patient_id, birth, sex, modality, date, serial):
    sop_class = "1.2.840.10008.5.1.4.1.1.1.1"  # Digital X-Ray Image Storage - For Presentation
    uid = "2.25.7314260589" + serial
    meta = (element(0x0002, 0x0001, "OB", b"\0\1") + element(0x0002, 0x0002, "UI", sop_class)
            + element(0x0002, 0x0003, "UI", uid + ".3") + element(0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1")
            + element(0x0002, 0x0012, "UI", "2.25.7314260589"))
    data = b"".join([
        element(0x0008, 0x0016, "UI", sop_class), element(0x0008, 0x0018, "UI", uid + ".3"),
        element(0x0008, 0x0020, "DA", date), element(0x0008, 0x0060, "CS", modality),
        element(0x0010, 0x0010, "PN", name), element(0x0010, 0x0020, "LO", patient_id),
        element(0x0010, 0x0030, "DA", birth), element(0x0010, 0x0040, "CS", sex),
        element(0x0020, 0x000D, "UI", uid + ".1"), element(0x0020, 0x000E, "UI", uid + ".2"),
        element(0x0028, 0x0002, "US", us(1)), element(0x0028, 0x0004, "CS", "MONOCHROME2"),
        element(0x0028, 0x0010, "US", us(8)), element(0x0028, 0x0011, "US", us(8)),
        element(0x0028, 0x0100, "US", us(8)), element(0x0028, 0x0101, "US", us(8)),
        element(0x0028, 0x0102, "US", us(7)), element(0x0028, 0x0103, "US", us(0)),
        element(0x7FE0, 0x0010, "OB", PIXELS),
    ])
    body = b"\0" * 128 + b"DICM" + element(0x0002, 0x0000, "UL", struct.pack("<I", len(meta))) + meta + data
    write(path, body)


def png(path):
    def chunk(kind, payload):
        return struct.pack(">I", len(payload)) + kind + payload + struct.pack(">I", zlib.crc32(kind + payload))
    rows = b"".join(b"\0" + PIXELS[y * 8:(y + 1) * 8] for y in range(8))
    body = (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 8, 8, 8, 0, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))
    write(path, body)


def write(rel, body):
    path = os.path.join(HERE, rel)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(body)


dicom("0001/101.dcm", "Novak^Ana", "1", "19800412", "F", "PX", "20240305", "101")
png("0001/102.png")
dicom("0002/201.dcm", "Horvat^Marko", "2", "", "M", "IO", "20240611", "201")
