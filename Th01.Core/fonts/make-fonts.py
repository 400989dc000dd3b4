#!/usr/bin/env python3
"""Writes the two BDF fonts that Th01.Core embeds, from Debian's fonts-spleen and
xfonts-shinonome (PCF, converted by pcf2bdf). JapaneseFont asks by Unicode code point, so the
kanji font's JIS X 0208 encodings are rewritten as code points here.
Usage: make-fonts.py OUTDIR"""
import os, subprocess, sys

MISC = "/usr/share/fonts/X11/misc"


def bdf(pcf):
    return subprocess.run(["pcf2bdf", os.path.join(MISC, pcf)], capture_output=True, check=True,
                          text=True, encoding="latin-1").stdout


def jis_to_unicode(line):
    code = int(line.split()[1])
    try:
        # EUC-JP is JIS X 0208 with the high bit set on both bytes.
        return "ENCODING %d" % ord(bytes([(code >> 8) | 0x80, (code & 0xFF) | 0x80]).decode("euc_jp"))
    except (UnicodeDecodeError, TypeError, ValueError):
        return "ENCODING -1"


out = sys.argv[1]
os.makedirs(out, exist_ok=True)
with open(os.path.join(out, "spleen-8x16.bdf"), "w", encoding="latin-1") as f:
    f.write(bdf("spleen-8x16.pcf.gz"))
with open(os.path.join(out, "shinonome-16.bdf"), "w", encoding="latin-1") as f:
    f.write("\n".join(jis_to_unicode(l) if l.startswith("ENCODING ") else l
                      for l in bdf("shnmk16.pcf.gz").splitlines()) + "\n")
