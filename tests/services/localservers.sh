# Clients for the local-server tests (the servers themselves are the program's, started by the
# tests): the TFTP client from Debian.
need_packages tftp-hpa
