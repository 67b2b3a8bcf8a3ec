#!/bin/sh
# Builds the sample package in package/ (the installer with its DLLs, data and core), makes the
# Windows profile that the installer expects and starts the installer in that folder.
set -e
cd "$(dirname "$0")/.."
dotnet build RobinInstaller.slnx
rm -rf package
mkdir package
cp RobinInstaller/bin/Debug/net48/*.exe RobinInstaller/bin/Debug/net48/*.dll package/
python3 -m zipfile -c package/data sample/install.script.ri RobinUninstall/bin/Debug/net48/uninstall.exe
python3 -m zipfile -c package/core sample/core/*
sh stubs/profile.sh
cd package
MONO_IOMAP=all exec mono RobinInstaller.exe
