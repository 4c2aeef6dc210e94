#!/bin/sh
# Stand-in for Amazon S3 and Cloudflare R2 for local runs and tests: moto_server over HTTPS on
# 127.0.0.1:5443, with a self-signed certificate for 127.0.0.1 that this script trusts system-wide
# (run as root). HTTPS because the AWS SDK refuses unsigned payloads over plain HTTP.
# Point the program at it with AWS_ENDPOINT_URL_S3=https://127.0.0.1:5443 (S3) and
# PRIRAREN_R2_ENDPOINT=https://127.0.0.1:5443 (R2). Buckets start empty: make one with
# curl -X PUT https://127.0.0.1:5443/NAME. Any access key and secret key are accepted.
# Prints the server's process id once it answers.
set -e
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 \
  -addext subjectAltName=IP:127.0.0.1 -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
cp "$dir/cert.pem" /usr/local/share/ca-certificates/priraren-s3-stand-in.crt
update-ca-certificates >/dev/null 2>&1
moto_server -H 127.0.0.1 -p 5443 -c "$dir/cert.pem" -k "$dir/key.pem" >"$dir/moto.log" 2>&1 &
pid=$!
# kill -0 stops the script (set -e) if the server has exited instead of answering.
until curl -s -o /dev/null https://127.0.0.1:5443/; do kill -0 $pid; sleep 0.5; done
echo $pid
