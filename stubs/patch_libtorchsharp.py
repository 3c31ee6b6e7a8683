#!/usr/bin/env python3
# patch_libtorchsharp.py: build step, not product code (run by /Directory.Build.targets).
#
# TorchSharp-cpu 0.107.0's native glue libLibTorchSharp.so needs libstdc++ version GLIBCXX_3.4.32
# (GCC 13), which Debian 12's libstdc++ lacks, so loading it fails and every TorchSharp call throws
# DllNotFoundException. The only symbol it takes from that version, std::ios_base_library_init, is
# a marker that is never called. This script marks that version need weak (VER_FLG_WEAK in the
# vna_flags of its Vernaux entry in .gnu.version_r), so the loader no longer insists on it.
# Idempotent; patch the copy in the build output only, never the NuGet cache.
#
# Usage: python3 patch_libtorchsharp.py <libLibTorchSharp.so | folder to search> ...
import os
import struct
import sys
from pathlib import Path

WEAK_VERSIONS = {b"GLIBCXX_3.4.32"}
VER_FLG_WEAK = 0x2
SHT_GNU_VERNEED = 0x6FFFFFFE


def patch(path):
    data = bytearray(Path(path).read_bytes())
    if data[:6] != b"\x7fELF\x02\x01":
        sys.exit(f"{path}: not a little-endian ELF64 file")
    shoff, = struct.unpack_from("<Q", data, 0x28)
    shentsize, shnum = struct.unpack_from("<HH", data, 0x3A)
    sections = [struct.unpack_from("<IIQQQQII", data, shoff + i * shentsize) for i in range(shnum)]
    changed = 0
    for _, sh_type, _, _, offset, _, link, count in sections:
        if sh_type != SHT_GNU_VERNEED:
            continue
        strtab = sections[link][4]
        vn = offset
        for _ in range(count):
            _, cnt, _, aux, next_vn = struct.unpack_from("<HHIII", data, vn)
            vna = vn + aux
            for _ in range(cnt):
                _, flags, _, name, next_vna = struct.unpack_from("<IHHII", data, vna)
                start = strtab + name
                if bytes(data[start:data.index(0, start)]) in WEAK_VERSIONS and not flags & VER_FLG_WEAK:
                    struct.pack_into("<H", data, vna + 4, flags | VER_FLG_WEAK)
                    changed += 1
                vna += next_vna
            vn += next_vn
    if changed:
        # Write a new file and swap it in, so a hard link into the NuGet cache is never written through.
        # Same size and time as before, so MSBuild's copy of unchanged files skips the patched copy.
        tmp, st = f"{path}.tmp", os.stat(path)
        Path(tmp).write_bytes(data)
        os.chmod(tmp, st.st_mode)
        os.utime(tmp, ns=(st.st_atime_ns, st.st_mtime_ns))
        os.replace(tmp, path)
    print(f"{path}: {'patched' if changed else 'unchanged (already patched)'}")


if len(sys.argv) < 2:
    sys.exit("usage: patch_libtorchsharp.py <libLibTorchSharp.so | folder> ...")
for arg in sys.argv[1:]:
    for file in [Path(arg)] if Path(arg).is_file() else Path(arg).rglob("libLibTorchSharp.so"):
        patch(file)
