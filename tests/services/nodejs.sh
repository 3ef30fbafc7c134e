# The program's build runs `npm ci` in 001_TerminalManager/terminal-assets (the terminal page's
# xterm.js files), so npm has to be there before the build. No server is started.
command -v npm >/dev/null 2>&1 || need_packages nodejs npm
