#!/usr/bin/env bash
# Sets up OpenFOAM for the stand-in distribution of stubs/wsl.exe, as root and idempotently:
# Debian's openfoam and openfoam-examples (ESI's v1912 with a real blockMesh), laid out as ESI's
# openfoam1912-default package lays it out under /usr/lib/openfoam/openfoam1912.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
examples=/usr/share/doc/openfoam-examples/examples
if ! command -v blockMesh >/dev/null 2>&1 || [ ! -d "$examples" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends openfoam openfoam-examples
fi

install_root=/usr/lib/openfoam/openfoam1912
install -D -m 0644 "$here/openfoam-bashrc" "$install_root/etc/bashrc"
# A copy, not a link: the services' find does not follow links.
cavity="$install_root/tutorials/incompressible/icoFoam/cavity"
rm -rf "$cavity"
mkdir -p "$cavity"
cp -a "$examples/incompressible/icoFoam/cavity/." "$cavity/"
chmod +x "$here/wsl.exe" "$here/wslpath"
