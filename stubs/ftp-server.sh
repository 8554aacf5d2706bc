#!/usr/bin/env bash
# Stand-in for the upload server that Send reaches (ftp://uploads.example, implicit TLS on port
# 990): Debian's vsftpd on this machine, with the user and password the app names, a certificate
# for uploads.example that the system trusts, and uploads.example pointed at 127.0.0.1.
# Uploads land in /srv/ftp-uploads/Shared Folders/Harmonizer/Uploads/Android/<FtpFolder>/.
# Run as root; it can be run again. "stop" as the first argument stops the server.
set -euo pipefail
ROOT=/srv/ftp-uploads
FTP_USER=YOUR_FTP_USER
FTP_PASSWORD=YOUR_FTP_PASSWORD

if [ "${1:-}" = stop ]; then
    pkill -x vsftpd || true
    exit 0
fi

if ! command -v vsftpd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq vsftpd openssl ca-certificates >/dev/null
fi

if ! id "$FTP_USER" >/dev/null 2>&1; then
    useradd --badname -d "$ROOT" -s /usr/sbin/nologin "$FTP_USER" 2>/dev/null || useradd -d "$ROOT" -s /usr/sbin/nologin "$FTP_USER"
fi
echo "$FTP_USER:$FTP_PASSWORD" | chpasswd
grep -qx /usr/sbin/nologin /etc/shells || echo /usr/sbin/nologin >> /etc/shells
mkdir -p "$ROOT/Shared Folders/Harmonizer/Uploads/Android"
chown -R "$FTP_USER" "$ROOT"

CERT=/usr/local/share/ca-certificates/uploads.example.crt
if [ ! -f /etc/ssl/private/uploads.example.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=uploads.example" \
        -addext "subjectAltName=DNS:uploads.example" \
        -keyout /etc/ssl/private/uploads.example.key -out "$CERT" 2>/dev/null
    update-ca-certificates >/dev/null
fi

grep -q " uploads.example$" /etc/hosts || printf '\n127.0.0.1 uploads.example\n' >> /etc/hosts

mkdir -p /var/run/vsftpd/empty
cat > /etc/vsftpd-uploads.conf <<CONF
listen=YES
listen_port=990
anonymous_enable=NO
local_enable=YES
write_enable=YES
chroot_local_user=YES
allow_writeable_chroot=YES
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
ssl_enable=YES
implicit_ssl=YES
ssl_tlsv1=YES
ssl_ciphers=HIGH
ssl_sslv2=NO
ssl_sslv3=NO
force_local_logins_ssl=YES
force_local_data_ssl=YES
require_ssl_reuse=NO
rsa_cert_file=$CERT
rsa_private_key_file=/etc/ssl/private/uploads.example.key
pasv_enable=YES
pasv_min_port=40000
pasv_max_port=40100
pasv_address=127.0.0.1
seccomp_sandbox=NO
CONF
pkill -x vsftpd || true
sleep 0.5
(vsftpd /etc/vsftpd-uploads.conf </dev/null >/dev/null 2>&1 &)
sleep 1
pgrep -x vsftpd >/dev/null
