#!/usr/bin/env python3
"""Stand-in for the Clinkerworks launcher server, which can't be had here, so that INSTALL,
UPDATE, repair and the launcher's self-update can be tried.

It packs GAME_DIR into a new temporary folder in the manifest format that Manifest.Parse reads,
writes manifest.json there and serves that folder on 127.0.0.1 only, until stopped:

    python3 stubs/launcher_server.py GAME_DIR [--port 8000] [--version 1] [--launcher EXE --launcher-build N]

Every file is cut into pieces of at most 4 MiB; each piece is gzipped into a blob whose id is the
lowercase SHA-256 of the gzipped bytes, stored once under blobs/<id>.gz. The gzip header carries
no time, so packing again after changing one file changes only that file's blobs.
"""
import argparse
import functools
import gzip
import hashlib
import http.server
import json
import os
import tempfile

PIECE = 4 * 1024 * 1024


def pack(game_dir, out, version, base, launcher=None, launcher_build=0):
    os.makedirs(os.path.join(out, "blobs"))
    blobs, files = {}, []
    for folder, dirs, names in os.walk(game_dir):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(folder, name)
            digest, size, pieces = hashlib.sha256(), 0, []
            with open(full, "rb") as f:
                for raw in iter(lambda: f.read(PIECE), b""):
                    digest.update(raw)
                    size += len(raw)
                    packed = gzip.compress(raw, mtime=0)
                    blob = hashlib.sha256(packed).hexdigest()
                    if blob not in blobs:
                        blobs[blob] = {"key": "blobs/" + blob + ".gz", "size": len(packed), "raw": len(raw)}
                        with open(os.path.join(out, "blobs", blob + ".gz"), "wb") as b:
                            b.write(packed)
                    pieces.append({"blob": blob, "offset": 0, "length": len(raw)})
            files.append({"path": os.path.relpath(full, game_dir).replace(os.sep, "/"),
                          "size": size, "sha256": digest.hexdigest(), "pieces": pieces})
    manifest = {"version": version, "base": base, "blobs": blobs, "files": files}
    if launcher:
        with open(launcher, "rb") as f:
            exe = f.read()
        key = "launcher/%d.exe" % launcher_build
        os.makedirs(os.path.join(out, "launcher"))
        with open(os.path.join(out, key), "wb") as f:
            f.write(exe)
        manifest.update(launcherBuild=launcher_build, launcherKey=key,
                        launcherSha256=hashlib.sha256(exe).hexdigest(), launcherSize=len(exe))
    with open(os.path.join(out, "manifest.json"), "w") as f:
        json.dump(manifest, f, indent=1)


def main():
    ap = argparse.ArgumentParser(description="Stand-in launcher server: packs GAME_DIR and serves it on 127.0.0.1.")
    ap.add_argument("game_dir")
    ap.add_argument("--port", type=int, default=8000)
    ap.add_argument("--version", default="1")
    ap.add_argument("--launcher", help="a launcher exe to publish as the new launcher")
    ap.add_argument("--launcher-build", type=int)
    a = ap.parse_args()
    if bool(a.launcher) != (a.launcher_build is not None):
        ap.error("--launcher and --launcher-build go together")
    base = "http://127.0.0.1:%d/" % a.port
    out = tempfile.mkdtemp(prefix="clinker-server-")
    pack(a.game_dir, out, a.version, base, a.launcher, a.launcher_build)
    server = http.server.ThreadingHTTPServer(
        ("127.0.0.1", a.port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=out))
    print("Packed %s into %s\nManifest: %smanifest.json" % (a.game_dir, out, base), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
