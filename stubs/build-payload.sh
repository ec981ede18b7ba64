#!/usr/bin/env bash
# Rebuilds stubs/payload/, the setup's embedded payload, from the two stand-ins in stubs/ and
# prints the SHA-256s that BuildInfo.PayloadSha256 records, in the order of BuildInfo.PayloadFiles.
set -euo pipefail
cd "$(dirname "$0")"
nupkg=PrecastQuote-1.0.0-rc96-full.nupkg
dotnet build -nologo -v q -c Release Update/Update.csproj
dotnet build -nologo -v q -c Release PrecastQuote/PrecastQuote.csproj

stage=$(mktemp -d)
trap 'rm -rf "$stage"' EXIT
mkdir -p "$stage/lib/net45"
cp PrecastQuote/bin/Release/net48/PrecastQuote.exe "$stage/lib/net45/"
# A fixed time and no extra attributes keep the package the same from one build to the next.
touch -d '2026-08-01 00:00:00Z' "$stage/lib/net45/PrecastQuote.exe"
rm -f "payload/$nupkg"
(cd "$stage" && TZ=UTC zip -q -X -D "$OLDPWD/payload/$nupkg" lib/net45/PrecastQuote.exe)
cp Update/bin/Release/net48/Update.exe payload/Update.exe
# RELEASES: "SHA1 name size" of the nupkg, the one entry InstallEngine.ValidateReleases accepts.
printf '%s %s %s\n' "$(sha1sum "payload/$nupkg" | cut -d' ' -f1)" "$nupkg" "$(stat -c %s "payload/$nupkg")" > payload/RELEASES

for f in Update.exe "$nupkg" RELEASES; do
    sha256sum "payload/$f"
done
