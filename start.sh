#!/bin/bash
# Starts Pyramid's web service here, in place of IIS: the WTS stand-in (stubs/Wts), Mono's ASP.NET host
# fastcgi-mono-server4 and nginx, all on 127.0.0.1, until stopped. Build first (see README.md).
# The application is laid out in $PYRAMID_RUN/app as an install would lay it, with WtsPort pointing at the stand-in.
set -e
cd "$(dirname "$0")"
run=${PYRAMID_RUN:-$PWD/.run}
port=${PYRAMID_PORT:-8780}
wts=${WTS_PORT:-2124}
mkdir -p "$run/app/App_Data" "$run/files" "$run/nginx"
cp -r Pyramid/Web.config Pyramid/*.aspx Pyramid/bin "$run/app/"
sed -i "/name=\"WtsPort\"/{n;s|<value>.*</value>|<value>$wts</value>|}" "$run/app/Web.config"
cat > "$run/nginx.conf" <<EOF
user root;
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run/nginx;
  fastcgi_temp_path $run/nginx;
  server {
    listen 127.0.0.1:$port;
    root $run/app;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass unix:$run/fastcgi.socket;
    }
  }
}
EOF
trap exit INT TERM
trap 'kill $(jobs -p) 2>/dev/null' EXIT
rm -f "$run/fastcgi.socket"
mono stubs/Wts/bin/Wts.exe "$wts" $((wts + 1)) "$run/files" 1 2 &
fastcgi-mono-server4 /applications=/:"$run/app" /socket=unix:"$run/fastcgi.socket" &
nginx -p "$run" -c "$run/nginx.conf" &
echo "Pyramid web service: http://127.0.0.1:$port/1"
wait
