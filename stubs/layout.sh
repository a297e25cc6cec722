#!/usr/bin/env bash
# Stand-in for the update server's content: lays out in FOLDER what a plain static file server
# (python3 -m http.server) serves to the updater, for VERSION, with the settings pointing at 127.0.0.1:PORT.
#   VersionInfo.xml  the server's version, naming the two packages below
#   AutoUpdate.zip   the updater's own package: the built program, its VersionInfo.xml and ServerAddr.xml
#   Product.zip      the product package: the installer stand-in (stubs/ProductInstaller) and its VersionInfo.xml
# Usage: bash stubs/layout.sh FOLDER VERSION PORT
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
out=$(cd "$1" && pwd) version=$2 port=$3
build=$(mktemp -d)
trap 'rm -rf "$build"' EXIT

dotnet build -nologo -v q -clp:ErrorsOnly\;NoSummary -c Release "$here/../src" -o "$build/app" >&2
dotnet build -nologo -v q -clp:ErrorsOnly\;NoSummary -c Release "$here/ProductInstaller" -o "$build/product" >&2

cat > "$out/VersionInfo.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<VersionInfo>
  <Product>Demo</Product>
  <Version>$version</Version>
  <ServerPackage>Product.zip</ServerPackage>
  <ServerAutoUpdatePackage>AutoUpdate.zip</ServerAutoUpdatePackage>
</VersionInfo>
XML
cp "$out/VersionInfo.xml" "$build/app/"
cp "$out/VersionInfo.xml" "$build/product/"
cat > "$build/app/ServerAddr.xml" <<XML
<?xml version="1.0" encoding="utf-8"?>
<AutoUpdateConfiguration>
  <ProductBaseName>Demo</ProductBaseName>
  <VersionXmlUrl>http://127.0.0.1:$port/VersionInfo.xml</VersionXmlUrl>
  <PackageBaseUrl>http://127.0.0.1:$port/</PackageBaseUrl>
</AutoUpdateConfiguration>
XML

rm -f "$out/AutoUpdate.zip" "$out/Product.zip"
(cd "$build/app" && zip -qr "$out/AutoUpdate.zip" .)
(cd "$build/product" && zip -qr "$out/Product.zip" .)
