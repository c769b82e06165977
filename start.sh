#!/bin/bash
# Builds JVNetExtension into the sample web application (src/webapp) and serves it on loopback, in place of IIS:
# the Hubble stand-in (stubs/Hubble) on port 8081, fastcgi-mono-server4 on 8082 and nginx in front of it on 8080.
# The host runs in RUN (run/ by default), where it keeps \jv.properties and C:\\jvExtError.log. Ctrl-C stops them all.
# NOBUILD=1 skips the build (the tests build first).
cd "$(dirname "$0")" || exit 1
APP=$PWD/src/webapp
RUN=${RUN:-$PWD/run}
mkdir -p "$RUN"
if [ -z "$NOBUILD" ]; then
	dotnet build src/netextension && dotnet build stubs/Hubble || exit 1
fi
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap exit INT TERM
mono stubs/Hubble/bin/Debug/net48/Hubble.exe 8081 &
cat > "$RUN/nginx.conf" <<EOF
pid nginx.pid;
error_log stderr;
events {}
http {
	access_log off;
	server {
		listen 127.0.0.1:8080;
		root $APP;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_pass 127.0.0.1:8082;
		}
	}
}
EOF
nginx -p "$RUN" -c nginx.conf -e stderr -g 'daemon off;' &
(cd "$RUN" && exec fastcgi-mono-server4 /applications=/:"$APP" /socket=tcp:127.0.0.1:8082) &
for i in $(seq 60); do
	curl -sf -o /dev/null "http://127.0.0.1:8080/Echo.asmx?wsdl" && break
	sleep 1
done
echo "Serving http://127.0.0.1:8080/Echo.asmx (settings: http://127.0.0.1:8080/jvsettings.axd)"
wait
