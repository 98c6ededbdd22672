#!/usr/bin/env python3
"""Lays out the caa.eei string table and writes the accessors that the code calls but the first commit lacks.

src/caa/eei.tsv is the table's text (columns: index, name, offset, text; text escaped \\ \n \t \r). Edit a text
there, then run this script: it keeps each accessor of the first commit at its pinned offset and length, places the
other strings after them in index order, rewrites the offsets in eei.tsv and regenerates src/caa/eei.more.cs.
Run it with extra TSV files (index, name, text) to add or replace rows.
"""
import os, re, sys

SRC = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src")
TABLE = os.path.join(SRC, "caa", "eei.tsv")
MORE = os.path.join(SRC, "caa", "eei.more.cs")
ALPHA = "".join(a + b for a, b in zip("ABCDEFGHIJKLMNOPQRSTUVWXYZ", "abcdefghijklmnopqrstuvwxyz"))
KEYWORDS = {"as", "do", "if", "in", "is"}

def base52(name):
    n = 0
    for ch in name: n = n * 52 + ALPHA.index(ch)
    return n

def unescape(t): return re.sub(r"\\(.)", lambda m: {"n": "\n", "t": "\t", "r": "\r", "\\": "\\"}.get(m.group(1), m.group(0)), t)
def escape(t): return t.replace("\\", "\\\\").replace("\n", "\\n").replace("\t", "\\t").replace("\r", "\\r")

def pinned():
    """(index -> (name, offset, length)) for the accessors the first commit defines."""
    pins = {}
    pat = re.compile(r"string\s+@?(\w+)\(\)\s*(?:=>|\{\s*return)\s*(?:eei\.)?qyb\[(\d+)\]\s*\?\?\s*(?:eei\.)?(?:qyc|Decode)\((\d+),\s*(\d+),\s*(\d+)\)")
    for root, _, files in os.walk(SRC):
        for f in files:
            if f.endswith(".cs") and f.startswith("eei") and f != "eei.more.cs":
                for m in pat.finditer(open(os.path.join(root, f), encoding="utf-8").read()):
                    pins[int(m.group(2))] = (m.group(1), int(m.group(4)), int(m.group(5)))
    return pins

def read(path, has_offset):
    rows = {}
    for line in open(path, encoding="utf-8").read().split("\n")[1:]:
        if not line: continue
        parts = line.split("\t", 3 if has_offset else 2)
        rows[int(parts[0])] = (parts[1], unescape(parts[-1]))
    return rows

def main():
    pins = pinned()
    rows = read(TABLE, True) if os.path.exists(TABLE) else {}
    for extra in sys.argv[1:]: rows.update(read(extra, False))
    end = max(o + l for _, o, l in pins.values())
    lines, accessors = ["index\tname\toffset\ttext"], []
    for index in sorted(rows):
        name, text = rows[index]
        if base52(name) != index: sys.exit(f"row {index}: name {name} is index {base52(name)}")
        size = len(text.encode("utf-8"))
        if index in pins:
            _, offset, length = pins[index]
            if size != length: sys.exit(f"{name} ({index}) must be {length} bytes, is {size}: {text!r}")
        else:
            offset = end; end += size
            accessors.append(f"        public static string {'@' + name if name in KEYWORDS else name}() => qyb[{index}] ?? qyc({index}, {offset}, {size});")
        lines.append(f"{index}\t{name}\t{offset}\t{escape(text)}")
    open(TABLE, "w", encoding="utf-8").write("\n".join(lines) + "\n")
    open(MORE, "w", encoding="utf-8").write(
        "// The accessors that the code calls and the first commit lacks; written by tools/eei-table.py from caa/eei.tsv.\n"
        "namespace caa\n{\n    internal partial class eei\n    {\n" + "\n".join(accessors) + "\n    }\n}\n")
    print(f"{len(rows)} strings, {len(accessors)} new accessors, {end} bytes")

if __name__ == "__main__":
    main()
