#!/usr/bin/env bash
# Start on a machine without SQL Server: builds, starts the SQL Server stand-in with BDSIAG seeded on
# SQLEXPRESS, runs MigracionEncryptedBDSIAG.exe (or, with "piloto", the pilot's example) with mono,
# then stops the stand-in. All that the run leaves stays in ejecucion/: programa/ (the executables,
# log.txt, BDSIAG_2005.BAK), servidor/ (each instance's databases), registro/ and servicios/.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build MigracionEncryptedBDSIAG.slnx -nologo -v quiet
carpeta="$PWD/ejecucion"
rm -rf "$carpeta"
mkdir -p "$carpeta/programa" "$carpeta/servicios"
cp examples/MigracionPiloto/bin/Debug/net48/*.exe examples/MigracionPiloto/bin/Debug/net48/*.xml "$carpeta/programa/"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$carpeta/registro" SIAG_SERVICIOS="$carpeta/servicios"

programa=MigracionEncryptedBDSIAG.exe
semillas=(-sql SQLEXPRESS stubs/semilla.sql)
if [ "${1:-}" = piloto ]; then
    programa=MigracionPilotoEjemplo.exe
    echo Running > "$carpeta/servicios/SIAGSyncWindowsService"
    printf "BACKUP DATABASE [BDSIAG] TO DISK = N'%s' WITH NOINIT\n" "$carpeta/programa/BDSIAG_2005.BAK" > "$carpeta/piloto.sql"
    semillas+=(-sql SQLEXPRESS "$carpeta/piloto.sql")
fi

mono stubs/ServidorSql/bin/Debug/net48/ServidorSql.exe "$carpeta/servidor" -instancia SQLEXPRESS 90 '<PASSWORD_SA_2005>' \
    -instancia SIAG 100 '<PASSWORD_SA_2008R2>' "${semillas[@]}" > "$carpeta/servidor.log" 2>&1 &
servidor=$!
trap 'kill $servidor 2>/dev/null' EXIT
until grep -q "Servidor listo" "$carpeta/servidor.log"; do
    kill -0 $servidor || { cat "$carpeta/servidor.log"; exit 1; }
    sleep 0.5
done
cd "$carpeta/programa"
mono "$programa" < /dev/null
