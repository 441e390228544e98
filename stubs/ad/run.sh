#!/usr/bin/env bash
# Stand-in for the domain's own controller: Samba's AD DC on loopback, holding the sample data in
# sample.ldif. Usage: stubs/ad/run.sh COMMAND... runs the command with AD_SERVER, AD_USER and
# AD_PASSWORD exported, and passes on its exit code.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=/var/tmp/rdsm-ad
export AD_SERVER=127.0.0.1:389 AD_USER=Administrator@lab.test AD_PASSWORD='Sample-Pass1'
up() { (echo > /dev/tcp/127.0.0.1/389) 2>/dev/null; }
if ! command -v samba > /dev/null || ! command -v ldbmodify > /dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y samba-ad-dc samba-ad-provision ldb-tools
fi
if [ ! -f "$dir/loaded" ]; then
  rm -rf "$dir"
  samba-tool domain provision --targetdir="$dir" --realm=LAB.TEST --domain=LAB --server-role=dc \
    --dns-backend=NONE --adminpass="$AD_PASSWORD" --option="netbios name = DC1" --quiet
  sed -i "/^\[global\]/a\\
	interfaces = lo\\
	bind interfaces only = yes\\
	server services = ldap\\
	ldap server require strong auth = no\\
	pid directory = $dir/run" "$dir/etc/smb.conf"
  ldbmodify -H "$dir/private/sam.ldb" "$here/sample.ldif" > /dev/null
  touch "$dir/loaded"
fi
if ! up; then
  samba -s "$dir/etc/smb.conf"
  for _ in $(seq 60); do up && break; sleep 1; done
fi
"$@"
