#!/usr/bin/env bash
# O certificado de localhost do stand-in da Comunidade: criado uma vez e posto entre os confiáveis
# do sistema (o mod só manda o vídeo por https). Uso: stubs/Comunidade/certificado.sh [PASTA]
set -euo pipefail
# Com sudo, a pasta é a de quem chamou, e fica dele.
dono="${SUDO_USER:-$(id -un)}"
dir="${1:-$(getent passwd "$dono" | cut -d: -f6)/.pribetia-comunidade}"
mkdir -p "$dir"
if [ ! -f "$dir/localhost.crt" ] || [ ! -f "$dir/localhost.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$dir/localhost.crt" /usr/local/share/ca-certificates/pribetia-comunidade.crt 2>/dev/null; then
  cp "$dir/localhost.crt" /usr/local/share/ca-certificates/pribetia-comunidade.crt
  update-ca-certificates >/dev/null 2>&1
fi
chown -R "$dono" "$dir"
echo "$dir"
