#!/bin/sh
# Stand-in for the Windows profile that the installer expects: every Windows has a Desktop folder
# and the registry key HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall, and a
# fresh Mono has neither. This makes the folder under $HOME and the key's folder in Mono's registry.
mkdir -p "$HOME/Desktop" \
	"${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/windows/currentversion/uninstall"
