# Sourced by ./test.sh and ./start.sh: builds the loader and the stand-ins of stubs/, points the update server's names
# at this machine, trusts its certificate and starts the update server stand-in in the background, once.
# Sets server_pid when it started the server.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
out=$stubs/out
dotnet build "$stubs/../src" -nologo -v quiet -clp:NoSummary
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libole32.dll.so" "$stubs/win32/win32.c"
mcs -nologo -out:"$out/javaw.exe" "$stubs/java/javaw.cs"
rm -rf "$out/www"
cp -r "$stubs/update-server/data" "$out/www"
cp "$stubs/../src/bin/Debug/net48/LauncherLoaderWinForms.exe" "$out/www/launcher/loader.exe"
for jre in "$out"/www/launcher/bundle-jre-*; do
    mkdir -p "$jre/bin" && cp "$out/javaw.exe" "$jre/bin/javaw.exe"
done
grep -qw updates.example /etc/hosts || echo '127.0.0.1 updates.example mirror1.example mirror2.example' >> /etc/hosts
if [ ! -f "$out/server.crt" ]; then
    # Mono finds a trusted certificate by its subject: each one made here gets a subject of its own.
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=updates.example/OU=stand-in $(date +%s%N)" \
        -addext 'subjectAltName=DNS:updates.example,DNS:mirror1.example,DNS:mirror2.example' \
        -keyout "$out/server.key" -out "$out/server.crt" 2>/dev/null
    cert-sync "$out/server.crt" >/dev/null
fi
server_pid=
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
    python3 "$stubs/update-server/server.py" "$out/www" "$out/server.crt" "$out/server.key" > "$out/server.log" 2>&1 &
    server_pid=$!
    until (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do sleep 0.2; done
fi
