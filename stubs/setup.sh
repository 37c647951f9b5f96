#!/bin/bash
# Sets up this machine for CollectConfig (run as root; safe to run twice): the Debian packages, the
# stand-in Flex server database in MariaDB (reached through ODBC) and the server's registry entries.
set -e
cd "$(dirname "$0")"
mkdir -p /etc/mysql/mariadb.conf.d
printf '[mysqld]\nlower_case_table_names=1\n' > /etc/mysql/mariadb.conf.d/90-ixtalor.cnf
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -e /usr/sbin/mariadbd ] || ! grep -q 'MariaDB Unicode' /etc/odbcinst.ini 2>/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth mariadb-server odbc-mariadb unixodbc
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start || (mysqld_safe >/dev/null 2>&1 & for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done)
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS ixtalor; CREATE USER IF NOT EXISTS 'ixtalor'@'localhost' IDENTIFIED BY 'ixtalor';
  GRANT ALL ON ixtalor.* TO 'ixtalor'@'localhost';"
mariadb ixtalor < ixtalor.sql
server="$PWD/bin/Debug/net48/Stubs.dll"
mkdir -p "$(dirname "$server")/Licenses"
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Ixtalor\", \"ConnectionString\",
  \"Provider=MSDASQL;Driver={MariaDB Unicode};Server=localhost;Database=ixtalor;Uid=ixtalor;Pwd=ixtalor\");
  Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\FlexServer\", \"ImagePath\", \"$server\");"
