#!/usr/bin/env bash
# The test command: installs the Debian packages it needs when they are missing, builds the
# programs, the stand-ins and the tests, and runs each test project under Xvfb and Mono.
set -eu
cd "$(dirname "$0")"

missing=
for package in mono-devel libmono-system-windows-forms4.0-cil xvfb xauth gcc; do
	dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build FieldPrograms.sln --nologo -v q

# The programs' statics, the current folder and the machine's /stdout.txt are shared, so the
# test projects run one after the other, each with its own queues (under TMPDIR).
export MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/bin/libdevicepaths.so
status=0
for project in tests/*/*.csproj; do
	TMPDIR=$(mktemp -d) xvfb-run -a dotnet test "$project" --no-build --nologo || status=1
done
exit $status
