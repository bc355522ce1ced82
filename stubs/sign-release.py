#!/usr/bin/env python3
"""Stand-in release signer for the stand-in update host: writes the signed envelope that
Releases.Verify reads to www/updates.launcher.example/launcher/linux-x64/stable.json, and the
stand-in launcher package that it names, www/updates.launcher.example/updates/SectolCraft.
Usage: sign-release.py [--sequence N] [--minimum VERSION] [--launcher VERSION]"""
import argparse, base64, hashlib, json, os, re, subprocess

here = os.path.dirname(os.path.abspath(__file__))
host = os.path.join(here, "www", "updates.launcher.example")
src = os.path.join(here, "..", "src")
version = re.search(r"<Version>(.+)</Version>", open(os.path.join(src, "SectolCraft.csproj")).read())[1]
arguments = argparse.ArgumentParser()
arguments.add_argument("--sequence", type=int, default=1)
arguments.add_argument("--minimum", default=version, help="MinimumLauncherVersion")
arguments.add_argument("--launcher", default=version, help="the version of the launcher package")
given = arguments.parse_args()

package = ("#!/bin/sh\n# Stand-in for the launcher package of a newer release.\n"
           f"echo 'Обновлённый лаунчер {given.launcher} запущен.'\n").encode()
os.makedirs(os.path.join(host, "updates"), exist_ok=True)
with open(os.path.join(host, "updates", "SectolCraft"), "wb") as file:
    file.write(package)
release = {"sequence": given.sequence, "minimumLauncherVersion": given.minimum,
           "client": json.load(open(os.path.join(src, "client.lock.json"))),
           "launcher": {"version": given.launcher, "file": {
               "path": "updates/SectolCraft", "url": "https://updates.launcher.example/updates/SectolCraft",
               "algorithm": "sha256", "hash": hashlib.sha256(package).hexdigest(), "size": len(package)}}}
payload = json.dumps(release).encode()
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(here, "update-private.pem")],
                           input=payload, capture_output=True, check=True).stdout
os.makedirs(os.path.join(host, "launcher", "linux-x64"), exist_ok=True)
with open(os.path.join(host, "launcher", "linux-x64", "stable.json"), "w") as file:
    json.dump({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}, file)
