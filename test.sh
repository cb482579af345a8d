#!/usr/bin/env bash
# Builds, starts the SQL Server stand-in, runs the tests against it, stops it and exits with
# the tests' status.
cd "$(dirname "$0")"
dotnet build stubs/SqlServer -nologo -v q || exit 1
dotnet build src/UnitTests -nologo -v q || exit 1
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 &
server=$!
for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.1; done
AUDITGEN_CONNECTION="Server=127.0.0.1,14330;Initial Catalog=testSandbox;User ID=sa;Password=standin;Encrypt=False" \
    dotnet test src/UnitTests --no-build -nologo
status=$?
kill $server
exit $status
