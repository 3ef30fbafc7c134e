using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TerminalManager.Services.Ai;

/// <summary>
/// Decides whether a command the model wants to run is a pure inspection.
///
/// What is not proven safe runs only after the operator approves it. Trust is in
/// the command, never in anything the model says about it.
/// </summary>
public static class AiCommandGuard
{
    // Destructive command or argument anywhere in the command.
    private static readonly Regex CriticalAction = Rx(
        @"(^|[;&|]\s*)(rm|rmdir|unlink|dd|mkfs(?:\.\w+)?|userdel|groupdel|shutdown|reboot|poweroff|halt|iptables|ip6tables|nft|ufw|zpool)\b|\b(destroy|purge|wipe|format)\b",
        RegexOptions.IgnoreCase);

    // Commands that change the system, open an interactive session, or execute
    // opaque code whatever their arguments.
    private static readonly Regex InherentlyUnsafeCommand = Rx(
        @"^(rm|rmdir|unlink|mv|cp|install|mkdir|mktemp|touch|truncate|chmod|chown|chgrp|ln|dd|mkfs(?:\.\w+)?|fsck(?:\.\w+)?|reboot|shutdown|poweroff|halt|init|kill|pkill|killall|useradd|usermod|userdel|groupadd|groupmod|groupdel|passwd|vi|vim|nano|emacs|htop|screen|tmux|sh|bash|zsh|dash|ksh|fish|python|python3|perl|ruby|node|php|pwsh|powershell|busybox|command|timeout|nice|ionice|chroot|tar|rsync|scp|sftp|ssh|psql|mysql|mariadb|sqlite3|read)$",
        RegexOptions.IgnoreCase);

    // Per-tool argument patterns that make an otherwise known command unsafe.
    private static readonly (string Tool, Regex Pattern, string Why)[] BadArgs =
    [
        ("printf", Rx(TerminalEscapePattern, RegexOptions.IgnoreCase), "printf generates terminal control sequences"),
        ("echo", Rx(@"(^|\s)-[a-zA-Z]*e[a-zA-Z]*(\s|$).*(?:\\(?:e|0*33|x0*1b|u0*1b|x0*[89][0-9a-f]|u0*[89][0-9a-f]|0*2[0-3][0-7]))",
            RegexOptions.IgnoreCase), "echo generates terminal control sequences"),
        ("systemctl", Rx(@"\b(start|stop|restart|reload|try-restart|reload-or-restart|enable|disable|reenable|mask|unmask|preset|isolate|kill|reset-failed|set-default|set-property|set-environment|unset-environment|import-environment|daemon-reload|edit|link|revert)\b"), "systemctl action changes services"),
        ("networkctl", Rx(@"\b(reload|reconfigure|up|down|delete|renew|forcerenew|edit)\b"), "networkctl action changes the network"),
        ("docker", Rx(@"(^|\s)(run|create|start|stop|restart|rm|rmi|pull|push|build|exec|update|kill|pause|unpause|rename|commit|import|load|save|tag|login|logout|prune|swarm|plugin|secret|context)(\s|$)|(^|\s)(compose|network|volume|image|container|system|config)\s+(up|down|start|stop|restart|rm|pull|push|build|create|run|exec|kill|pause|unpause|connect|disconnect|prune|use|import|load|save|tag)(\s|$)"), "docker action changes containers or images"),
        ("podman", Rx(@"(^|\s)(run|create|start|stop|restart|rm|rmi|pull|push|build|exec|update|kill|pause|unpause|rename|commit|import|load|save|tag|login|logout|prune|machine|system)(\s|$)|(^|\s)(compose|network|volume|image|container)\s+(up|down|start|stop|restart|rm|pull|push|build|create|run|exec|kill|pause|unpause|connect|disconnect|prune|import|load|save|tag)(\s|$)"), "podman action changes containers or images"),
        ("kubectl", Rx(@"(^|\s)(apply|create|delete|edit|exec|patch|replace|scale|set|rollout|annotate|label|taint|cordon|uncordon|drain|cp|attach|port-forward|proxy|auth reconcile)(\s|$)"), "kubectl action may change the cluster"),
        ("git", Rx(@"(^|\s)(push|pull|fetch|checkout|switch|restore|reset|commit|merge|rebase|cherry-pick|revert|clean|stash|worktree|bisect)(\s|$)"), "git action changes the repository"),
        ("apt", Rx(@"\b(install|remove|purge|update|upgrade|full-upgrade|autoremove|autoclean|clean|edit-sources|satisfy|download|source)\b"), "apt action changes packages or writes files"),
        ("apt-get", Rx(@"\b(install|remove|purge|update|upgrade|dist-upgrade|autoremove|autoclean|clean|source|download|build-dep|satisfy)\b"), "apt-get action changes packages or writes files"),
        ("yum", Rx(@"\b(install|remove|erase|update|upgrade|downgrade|reinstall|swap|autoremove|clean|makecache|shell)\b"), "yum action changes packages"),
        ("dnf", Rx(@"\b(install|remove|erase|update|upgrade|downgrade|reinstall|swap|autoremove|clean|makecache|shell|download)\b"), "dnf action changes packages or writes files"),
        ("pip", Rx(@"\b(install|uninstall|download|wheel|cache)\b"), "pip action writes files or packages"),
        ("pip3", Rx(@"\b(install|uninstall|download|wheel|cache)\b"), "pip action writes files or packages"),
        ("npm", Rx(@"(^|\s)(install|i|uninstall|remove|rm|update|upgrade|publish|link|unlink|rebuild|ci|exec)(\s|$)"), "npm action writes packages or executes code"),
        ("pnpm", Rx(@"(^|\s)(add|install|i|remove|rm|update|up|publish|link|unlink|rebuild|exec|dlx)(\s|$)"), "pnpm action writes packages or executes code"),
        ("yarn", Rx(@"(^|\s)(add|install|remove|upgrade|up|set|link|unlink|publish|dlx)(\s|$)"), "yarn action writes packages or executes code"),
        ("make", Rx(@"(^|\s)(install|uninstall|deploy)(\s|$)"), "make target changes installed files"),
        ("terraform", Rx(@"(^|\s)(apply|destroy|import|taint|untaint|force-unlock)(\s|$)"), "terraform action changes managed state"),
        ("helm", Rx(@"(^|\s)(install|upgrade|uninstall|delete|rollback|create|package|push|repo\s+(add|remove|update))(\s|$)"), "helm action changes releases or repositories"),
        ("snap", Rx(@"(^|\s)(install|remove|refresh|revert|enable|disable|connect|disconnect|set|unset|start|stop|restart)(\s|$)"), "snap action changes packages or services"),
        ("flatpak", Rx(@"(^|\s)(install|uninstall|update|repair|override|permission-set|permission-remove|mask|pin|kill|run)(\s|$)"), "flatpak action changes packages or runs applications"),
        ("sysctl", Rx(@"(^|\s)(-w|--write)(\s|$)"), "sysctl -w changes kernel settings"),
        ("firewall-cmd", Rx(@"(^|\s)(--add-|--remove-|--set-|--new-|--delete-|--reload|--complete-reload|--runtime-to-permanent|--permanent)([^\s]*)(\s|$)"), "firewall-cmd action changes firewall settings"),
        ("dpkg", Rx(@"(^|\s)(-[iUrP]|--install|--unpack|--remove|--purge|--configure|--update-avail|--merge-avail|--clear-avail|--add-architecture|--remove-architecture|--clear-selections|--set-selections|--record-avail|--forget-old-unavail)(\s|$)"), "dpkg action changes packages"),
        ("rpm", Rx(@"(^|\s)(-[iUFe]|--install|--upgrade|--freshen|--erase|--rebuilddb|--initdb|--import|--setperms|--setugids|--setcaps|--restore|--addsign|--resign|--delsign|--delfilesign)(\s|$)"), "rpm action changes packages or package metadata"),
        ("crontab", Rx(@"(^|\s)(-[er]|\S+\.cron)(\s|$)"), "crontab action changes scheduled jobs"),
        ("nft", Rx(@"^(?!nft\s+(?:-\S+\s+)*list\b).+"), "nft action may change firewall rules"),
        ("ufw", Rx(@"^(?!ufw\s+(status|version)\b).+"), "ufw action may change firewall rules"),
        ("smartctl", Rx(@"(^|\s)(-t|--test)(\s|=|$)"), "smartctl starts a device test"),
        ("hostname", Rx(@"^hostname\s+(?!-(?:f|I|i|s|d|A|a|y)\b)\S+"), "hostname with a value changes the hostname"),
        ("ulimit", Rx(@"^ulimit\s+(?!-a\s*$).+"), "ulimit changes shell limits"),
        ("zfs", Rx(@"\b(create|destroy|set|inherit|snapshot|rollback|clone|promote|rename|send|receive|mount|unmount|share|unshare|hold|release|load-key|unload-key|change-key)\b"), "zfs action changes storage"),
        ("zpool", Rx(@"\b(create|destroy|add|remove|attach|detach|replace|split|online|offline|clear|export|import|upgrade|set|initialize|trim|scrub|checkpoint|reguid)\b"), "zpool action changes storage"),
        ("nginx", Rx(@"^(?!nginx\s+(-t|-T|-v|-V)\s*$).+"), "nginx action may start or reload the service"),
        ("apachectl", Rx(@"^(?!apachectl\s+(?:-t|-M|-S|-V|configtest|status|fullstatus)\s*$).+"), "apachectl action may change the service"),
        ("httpd", Rx(@"^(?!httpd\s+(-t|-v|-V)\s*$).+"), "httpd action may start or change the service"),
        ("sshd", Rx(@"^(?!sshd\s+(-t|-T)\s*$).+"), "sshd action may start a daemon"),
        ("fdisk", Rx(@"^(?!fdisk\s+-l(?:\s|$)).+"), "fdisk action may change a partition table"),
        ("parted", Rx(@"^(?!parted(?:\s+[^\s-]\S*)?\s+(?:unit\s+\w+\s+)?print(?:\s+(?:free|all|devices))?\s*$).+"), "parted action may change a partition table"),
        ("find", Rx(@"(^|\s)-(delete|exec|execdir|ok|okdir|fprint\w*|fls)(\s|$)"), "find with -delete/-exec writes"),
        ("tail", Rx(@"(^|\s)(-[a-zA-Z]*[fF][a-zA-Z]*|--follow\S*)(\s|$)"), "tail -f never returns"),
        ("journalctl", Rx(@"(^|\s)(-[a-zA-Z]*f[a-zA-Z]*|--follow)(\s|$)"), "journalctl -f never returns"),
        ("journalctl", Rx(@"(^|\s)(--vacuum\S*|--rotate|--flush|--sync|--relinquish-var|--setup-keys)(\s|=|$)"), "journalctl maintenance flag"),
        ("dmesg", Rx(@"(^|\s)(-[a-zA-Z]*[wWC][a-zA-Z]*|--follow\S*|--clear|--console-\S+)(\s|$)"), "dmesg -w/-C"),
        ("curl", Rx(@"(^|\s)(-[a-zA-Z]*[oOTdF][a-zA-Z]*|--output|--remote-name|--upload-file|--data\S*|--form|--json)(\s|=|$)"), "curl that writes or posts"),
        ("curl", Rx(@"(^|\s)-X\s*(POST|PUT|DELETE|PATCH)(\s|$)", RegexOptions.IgnoreCase), "curl that posts"),
        ("curl", Rx(@".", RegexOptions.None), "network request can have remote side effects"),
        ("wget", Rx(@"^(?!.*--spider).*$"), "wget downloads unless --spider"),
        ("wget", Rx(@".", RegexOptions.None), "network request can have remote side effects"),
        ("sed", Rx(@"(^|\s)(-[a-zA-Z]*i\S*|--in-place(?:=\S*)?)(\s|$)"), "sed -i edits in place"),
        ("sort", Rx(@"(^|\s)(-o|--output\S*)(\s|=|$)"), "sort -o writes a file"),
        ("rpm", Rx(@"%\("), "rpm can run a shell from a macro"),
        ("yq", Rx(@"(^|\s)(-i|--inplace)(\s|$)"), "yq -i edits in place"),
        ("env", Rx(@"^env\s+\S"), "env with arguments runs a command"),
        ("service", Rx(@"^(?!.*\s(status|--status-all)\s*$).*$"), "service without status"),
        ("mount", Rx(@"(^|\s)(-a|--all|-o|--options|-B|--bind|-M|--move|-r|-w|--rw|--ro|--make-\S+|-t|--types|-U|-L)(\s|$)"), "mount with options mounts something"),
        ("mount", Rx(@"^mount\s+\S+\s+\S+"), "mount with source and target mounts a filesystem"),
        ("arp", Rx(@"(^|\s)-(d|s|f)(\s|$)"), "arp -d/-s changes the ARP table"),
        ("route", Rx(@"(^|\s)(add|del|delete|flush|change)(\s|$)"), "route add/del changes routing"),
        ("ifconfig", Rx(@"(^|\s)(up|down|add|del|netmask|broadcast|mtu|hw|promisc|-promisc|\d+\.\d+\.\d+\.\d+)(\s|$)"), "ifconfig that changes an interface"),
        ("nslookup", Rx(@"^(?!nslookup(?:\s+-\S+)*\s+(?:\d{1,3}\.){3}\d{1,3}\s*$).*$"), "nslookup of a name or against a chosen server sends data off the host"),
        ("getent", Rx(@"(^|\s)(hosts|ahosts\w*)\s+\S"), "getent hosts with a name resolves it on the network"),
        ("openssl", Rx(@"(^|\s)(s_client|s_server|s_time|ocsp|ts)(\s|$)"), "openssl s_client connects to a host"),
        ("sleep", Rx(@"^sleep(\s+(?:[3-9]\d|\d{3,}|\d*\.?\d+[smhd]|\S*[^\d.\s]\S*)|\s*)$"), "sleep longer than 30 seconds"),
        ("cat", Rx(@"(^|\s)/dev/(sd|nvme|hd|vd|xvd|mem|kmem|port|zero|random|urandom|mapper)"), "reading a device"),
        ("head", Rx(@"(^|\s)/dev/(sd|nvme|hd|vd|xvd|mem|kmem|port|zero|random|urandom|mapper)"), "reading a device"),
        ("docker", Rx(@"(^|\s)logs(\s+\S+)*\s+(-[a-zA-Z]*f[a-zA-Z]*|--follow)(\s|$)"), "docker logs -f never returns"),
        ("docker", Rx(@"(^|\s)(stats|events)(?!.*--no-stream)(?!.*--until)"), "docker stats/events stream forever"),
        ("podman", Rx(@"(^|\s)logs(\s+\S+)*\s+(-[a-zA-Z]*f[a-zA-Z]*|--follow)(\s|$)"), "podman logs -f never returns"),
        ("kubectl", Rx(@"(^|\s)(-[a-zA-Z]*[fw][a-zA-Z]*|--follow|--watch\S*)(\s|$)"), "kubectl -f/-w never returns"),
        ("kubectl", Rx(@"(^|\s)config\s+(set\S*|use-context|delete\S*|rename\S*|unset)(\s|$)"), "kubectl config write"),
        ("git", Rx(@"(^|\s)(-[dDmM]|--delete|--move|add|set-url|rename|remove|rm|prune|update|--edit|--unset\S*|--add|--replace-all)(\s|$)"), "git branch/remote/tag/config write"),
        ("git", Rx(@"(^|\s)(--ext-diff|--textconv|--open-files-in-pager\S*)(\s|=|$)"), "git option may execute a configured helper"),
        ("git", Rx(@"(^|\s)remote\s+show(?!\s+-n(?:\s|$))"), "git remote show can contact a remote helper"),
        ("git", Rx(@"(^|\s)config\s+(?!(--get\S*|--list|-l|--show\S*))"), "git config without --get/--list"),
        ("git", Rx(@"(^|\s)(tag|branch)\s+(?!-)\S"), "git tag/branch with a name creates it"),
        ("ip", Rx(@"(^|\s)(set|add|del|delete|flush|change|replace|append|exec|netns\s+(add|del|exec))(\s|$)"), "ip … set/add/del changes the network"),
        ("nmcli", Rx(@"(^|\s)(up|down|add|modify|mod|delete|del|reload|load|connect|disconnect|set|wifi|radio|on|off|edit|clone|import|export|monitor|hotspot|rescan)(\s|$)"), "nmcli that changes the network"),
        ("ethtool", Rx(@"(^|\s)-(s|K|A|G|L|C|X|U|N|W|r|p|t|E|f|P|T|Q)(\s|$)"), "ethtool that changes settings"),
        ("iptables", Rx(@"(^|\s)(-[AIDFXPNERZ]|--append|--insert|--delete|--flush|--policy|--new-chain|--delete-chain|--zero|--replace|--rename-chain)(\s|$)"), "iptables write"),
        ("ip6tables", Rx(@"(^|\s)(-[AIDFXPNERZ]|--append|--insert|--delete|--flush|--policy|--new-chain|--delete-chain|--zero|--replace|--rename-chain)(\s|$)"), "ip6tables write"),
        ("timedatectl", Rx(@"(^|\s)set-"), "timedatectl set-…"),
        ("hostnamectl", Rx(@"(^|\s)set-"), "hostnamectl set-…"),
        ("resolvectl", Rx(@"(^|\s)(flush-caches|reset-\S+|revert|dns|domain|default-route|llmnr|mdns|dnssec|dnsovertls|nta)(\s|$)"), "resolvectl write"),
        ("loginctl", Rx(@"(^|\s)(kill\S*|terminate\S*|lock\S*|unlock\S*|activate|enable-linger|disable-linger|attach|flush-devices)(\s|$)"), "loginctl action"),
        ("date", Rx(@"(^|\s)(-s|--set)(\s|=|$)"), "date -s sets the clock"),
        ("ping", Rx(@"^(?!.*\s-[a-zA-Z]*c\s*([1-9]|[12]\d|30)(\s|$)).*$"), "ping needs -c with at most 30 packets"),
        ("ping", Rx(@"^ping(?:\s+(?:-\S+|\d[\d.]*))*\s+(?!-)\S*[A-Za-z]\S*", RegexOptions.None), "ping of a name, or with a payload, sends data off the host"),
        ("top", Rx(@"^(?!.*\s-[a-zA-Z]*n\s*\d).*$"), "top without -n loops forever"),
        ("vmstat", Rx(@"^\S+(\s+-\S+)*\s+\d+\s*$"), "vmstat with an interval but no count loops forever"),
        ("iostat", Rx(@"^\S+(\s+-\S+)*\s+\d+\s*$"), "iostat with an interval but no count loops forever"),
        ("mpstat", Rx(@"^\S+(\s+-\S+)*\s+\d+\s*$"), "mpstat with an interval but no count loops forever"),
        ("sar", Rx(@"^\S+(\s+-\S+)*\s+\d+\s*$"), "sar with an interval but no count loops forever"),
        ("mtr", Rx(@"^(?!.*(\s-[a-zA-Z]*r|--report)).*$"), "mtr without --report is interactive"),
        ("openssl", Rx(@"(^|\s)(-out|-keyout|-new|-newkey|-export|genrsa|genpkey|ecparam|rand|enc|passwd)(\s|$)"), "openssl that writes"),
        ("less", Rx(@".", RegexOptions.None), "less is interactive"),
        ("more", Rx(@".", RegexOptions.None), "more is interactive"),
        ("yes", Rx(@".", RegexOptions.None), "yes never returns"),
        ("xargs", Rx(@".", RegexOptions.None), "xargs"),
        ("tee", Rx(@".", RegexOptions.None), "tee writes files"),
        ("zfs", Rx(@"(^|\s)get\s.*(-o|set)(\s|$)"), "zfs set"),
        ("lsof", Rx(@"(^|\s)-r(\s|\d|$)"), "lsof -r repeats forever"),
        ("ss", Rx(@"(^|\s)-[a-zA-Z]*K[a-zA-Z]*(\s|$)"), "ss -K kills sockets"),
        ("netstat", Rx(@"(^|\s)(-[a-zA-Z]*c[a-zA-Z]*|--continuous)(\s|$)"), "netstat -c never returns"),
        ("lsof", Rx(@"(^|\s)\+r", RegexOptions.None), "lsof +r repeats forever and never returns"),
        ("ip", Rx(@"(^|\s)monitor(\s|$)"), "ip monitor never returns"),
        ("free", Rx(@"(^|\s)(-[a-zA-Z]*s\S*|--seconds\S*)(\s|$)"), "free -s never returns"),
        ("ss", Rx(@"(^|\s)(-[a-zA-Z]*E[a-zA-Z]*|--events)(\s|$)"), "ss -E never returns"),
    ];

    // Sensitive places. `etc` on its own is not here (mount/journalctl use it);
    // /etc/shadow, /etc/sudoers and the key words below are. Checked on the whole
    // command and on every normalized word, because `grep . /etc/sudoers`
    // and `grep PASSWORD /etc/nginx/nginx.conf` both leak.
    private static readonly Regex SensitivePath = Rx(
        @"(id_rsa|id_ed25519|id_ecdsa|id_dsa|\.pem\b|\.key\b|\.p12\b|\.pfx\b|/etc/shadow|/etc/gshadow|/etc/sudoers|\.env\b|\benv\.\w+\b|credentials|secret|\btoken|\.netrc|\.pgpass|\.my\.cnf|\.aws/|\.docker/|\.gnupg/|\.kube/|\.ssh/|authorized_keys|\bshadow\b|ssh_host_\w+_key\b|wp-config\.php|\.htpasswd|/environ\b|\.git-credentials|\.npmrc|\.pypirc|\.\w*_history\b|/system-connections(?:/|$)|/etc/ssl/private(?:/|$)|/etc/wireguard(?:/|$))",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches /dev paths at the start of a word or after '=' or '&lt;'. Only null and the std
    /// streams are let through.
    /// </summary>
    private static readonly Regex DeviceWord = Rx(@"(?:^|[=<])/dev/(?!(?:null|stdin|stdout|stderr)$)[^/\s]");

    // Redirection, process substitution, command substitution, backquotes,
    // explicit eval and anything that hands a command to a shell, switches to
    // another identity, replaces the shell, backgrounds a job or changes the
    // shell's state. Checked after the harmless redirections are stripped.
    private static readonly Regex Forbidden = Rx(
        @"(>|<\(|\$\(|`|\bsystem\s*\(|\beval\b|\bsudo\b|\bsu\b|\bdoas\b|\bpkexec\b|\b(sh|bash|zsh|dash|ksh|fish)\s+-c\b|\bnohup\b|\bexec\b|\bsource\b|(?<![&>])&(?![&>])|\bexport\b|\bunset\b|\balias\b|\bfunction\b)");

    /// <summary>
    /// Requires whitespace before the redirection and after it (or the end of text), so
    /// "2&gt;/dev/nullx" or an attached "x2&gt;&amp;1" is not stripped.
    /// </summary>
    private static readonly Regex HarmlessRedirect = Rx(@"\s(2>\s*(/dev/null|&1)|<\s*/dev/null)(?=\s|$)");

    // An escape in printf or echo -e text that produces ESC or a C1 control,
    // including the 8-bit CSI/OSC forms.
    private const string TerminalEscapePattern =
        @"\\(?:e|0*33|x0*1b|u0*1b|x0*[89][0-9a-f]|u0*[89][0-9a-f]|0*2[0-3][0-7])";
    /// <summary>
    /// Shared with the BadArgs printf and echo entries, so the segment check and the
    /// rebuilt-command check agree on what an escape is.
    /// </summary>
    private static readonly Regex TerminalEscapeText = Rx(TerminalEscapePattern, RegexOptions.IgnoreCase);
    /// <summary>
    /// echo interprets escapes only with an option cluster containing 'e', as in "-e" or "-ne".
    /// </summary>
    private static readonly Regex EchoInterpretsEscapes =
        Rx(@"^\s*echo\s+-[a-zA-Z]*e[a-zA-Z]*(\s|$)", RegexOptions.IgnoreCase);

    // A segment that begins with a shell variable assignment.
    private static readonly Regex PersistentAssignment = Rx(@"^\w+=");

    // TryTokenize removes quotes before any guard sees the argument and refuses
    // '$', so the assignment cannot smuggle in a variable or substitution as its value.
    private static readonly Regex EnvironmentAssignment = Rx(@"^[A-Za-z_][A-Za-z0-9_]*=");
    /// <summary>
    /// A value may only hold locale-name characters: letters, digits and _ . @ -.
    /// </summary>
    private static readonly Regex SafeLocaleAssignment = Rx(
        @"^(?:LANG|LANGUAGE|LC_(?:ALL|CTYPE|COLLATE|MESSAGES|MONETARY|NUMERIC|TIME|PAPER|NAME|ADDRESS|TELEPHONE|MEASUREMENT|IDENTIFICATION))=[A-Za-z0-9_.@-]+$");
    /// <summary>
    /// Matches zero or more leading locale assignments, so the match can be empty and the prepared
    /// command keeps its form.
    /// </summary>
    private static readonly Regex SafeLocalePrefix = Rx(
        @"^\s*(?:(?:LANG|LANGUAGE|LC_(?:ALL|CTYPE|COLLATE|MESSAGES|MONETARY|NUMERIC|TIME|PAPER|NAME|ADDRESS|TELEPHONE|MEASUREMENT|IDENTIFICATION))=[A-Za-z0-9_.@-]+\s+)*");
    private static readonly Regex AptSimulation = Rx(@"(^|\s)(-s|--simulate|--just-print|--dry-run|--recon|--no-act)(\s|$)");
    /// <summary>
    /// Only a simulation flag directly after "dpkg" excuses an action flag.
    /// </summary>
    private static readonly Regex DpkgSimulationBeforeAction = Rx(@"^dpkg\s+(?:(?:--no-act|--dry-run|--simulate)\s+)");
    private static readonly HashSet<string> InspectionOnlyOptions = new(StringComparer.OrdinalIgnoreCase) { "--help", "--version", "-h", "-V" };

    // Commands with a policy in this file. Everything else is refused.
    private static readonly HashSet<string> ClassifiedInspectionCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "[", "test", "true", "false", "echo", "printf", "command",
        "arp", "awk", "basename", "cat", "column", "cut", "date", "df", "diff", "dirname",
        "dmesg", "du", "env", "file", "find", "free", "getent", "grep", "head", "hostname",
        "id", "ifconfig", "ip", "iostat", "journalctl", "last", "locale", "loginctl", "ls",
        "lsblk", "lscpu", "lsof", "lsmod", "lspci", "lsusb", "md5sum", "mount", "mpstat",
        "netstat", "networkctl", "nmcli", "nslookup", "openssl", "pgrep", "ping", "printenv",
        "ps", "pwd", "readlink", "realpath", "resolvectl", "route", "rpm", "sar", "sed", "service",
        "sha1sum", "sha256sum", "sha512sum", "sort", "ss", "stat", "strings", "systemctl", "sysctl",
        "tail", "timedatectl", "top", "tr", "uname", "uniq", "uptime", "ulimit", "vmstat", "wc",
        "whereis", "which", "who", "whoami", "apachectl", "apt", "apt-cache", "apt-get", "crontab",
        "docker", "dpkg", "dpkg-query", "ethtool", "fdisk", "firewall-cmd", "flatpak", "git",
        "helm", "httpd", "ip6tables", "iptables", "kubectl", "mtr", "nft", "nginx", "parted",
        "podman", "snap", "ufw", "wget", "curl", "yq", "zfs", "zpool", "sleep", "sshd", "vim", "ssh", "bash", "python3", "htop",
    };

    /// <summary>
    /// Only these git subcommands reach the git argument rules. Anything else needs approval before
    /// any option is read.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyGitOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "status", "log", "show", "diff", "branch", "tag", "config", "remote", "rev-parse",
        "describe", "ls-files", "ls-tree", "shortlog", "name-rev", "for-each-ref", "count-objects",
        "blame",
    };

    // Every prepared segment runs with a fixed PATH, without preload or shell
    // startup hooks, and with cat as its pager.
    private const string TrustedExternalPrefix =
        "LD_PRELOAD= LD_LIBRARY_PATH= LD_AUDIT= BASH_ENV= ENV= /usr/bin/env PATH=/usr/sbin:/usr/bin:/sbin:/bin PAGER=cat ";

    // Allow-listed builtins become /bin/bash invocations without profile or rc
    // files, so PATH and shell functions play no part in what runs.
    private static readonly HashSet<string> ShellBuiltins = new(StringComparer.OrdinalIgnoreCase)
    {
        "[", "test", "true", "false", "echo", "printf", "command", "ulimit",
    };

    // A single sed command that neither executes nor writes: print, delete, next,
    // line number, or an s/y command whose flags cannot write or execute.
    private const string SedAddress = @"(?:\d+(?:~\d+)?|\$|/(?:\\.|[^/\\])*/[IM]*)";
    private static readonly Regex SedSafeScript = Rx(
        $@"^\s*(?:{SedAddress}(?:\s*,\s*(?:{SedAddress}|\+\d+|~\d+))?)?\s*!?\s*(?:[pdlnNPD=]|s(?<ss>[^\\\s\w])(?:\\.|(?!\k<ss>).)*\k<ss>(?:\\.|(?!\k<ss>).)*\k<ss>[gpIiMm0-9]*|y(?<ys>[^\\\s\w])(?:\\.|(?!\k<ys>).)*\k<ys>(?:\\.|(?!\k<ys>).)*\k<ys>)\s*;?\s*$");

    /// <summary>
    /// These tools read files or print facts and need no per-option rules. They still get the path,
    /// device, wildcard and recursion checks.
    /// </summary>
    private static readonly HashSet<string> PlainReaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "[", "test", "true", "false", "echo", "printf", "basename", "cat",
        "column", "cut", "df", "diff", "dirname", "du", "grep", "head", "id", "last",
        "locale", "ls", "lsblk", "lscpu", "lsmod", "lsusb", "md5sum", "pgrep", "printenv", "pwd",
        "readlink", "realpath", "sha1sum", "sha256sum", "sha512sum", "stat", "strings", "tr",
        "uname", "uptime", "wc", "whereis", "which", "who", "whoami",
    };

    // Commands whose only allowed forms are already pinned by their patterns in BadArgs.
    private static readonly HashSet<string> PinnedByExactForm = new(StringComparer.OrdinalIgnoreCase)
    {
        "apachectl", "curl", "fdisk", "httpd", "nginx", "nslookup", "parted", "sleep", "sshd", "ulimit", "wget",
    };

    /// <summary>
    /// These commands read names, sizes and times, not contents.
    /// </summary>
    private static readonly HashSet<string> MetadataOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "ls", "du", "df", "stat", "find", "readlink", "realpath", "basename", "dirname", "wc", "file",
    };

    // File names that hold secrets, matched against the last component of a wildcard.
    private static readonly string[] SensitiveNames =
    { "shadow", "gshadow", "sudoers", "id_rsa", "id_dsa", "id_ecdsa", "id_ed25519", ".env", ".netrc",
      ".pgpass", ".my.cnf", "credentials", ".git-credentials", ".npmrc", ".pypirc", "authorized_keys",
      "wp-config.php", ".htpasswd", "environ", ".ssh", ".aws", ".kube", ".docker", ".gnupg" };

    // A directory whose contents are secrets: "*" in it reads its keys even when
    // the key names do not appear anywhere in the pattern.
    private static readonly string[] SecretDirectories =
    { ".ssh", ".aws", ".kube", ".docker", ".gnupg", "system-connections" };

    /// <summary>
    /// "*" directly in one of these directories reads every file there, whatever their names.
    /// </summary>
    private static readonly Regex DirectoryOfSecrets = Rx(
        @"(?:^|/)(?:etc|root|private|wireguard)$");

    // The /proc paths that may be read. Anything else there can be a live
    // environment or open descriptor target.
    private static readonly Regex PlainProcessFile = Rx(
        @"^(?:/proc/?|/proc/(?:\d+|self|thread-self)(?:/task/\d+)?/?|/proc/(?:\d+|self|thread-self)(?:/task/\d+)?/(?:status|stat|statm|limits|comm|io|cgroup|oom_score|oom_score_adj|wchan|sched|cmdline|mounts|mountinfo|mountstats|maps|smaps|smaps_rollup)|/proc/(?:cpuinfo|meminfo|loadavg|uptime|version|stat|mounts|partitions|swaps|cmdline|diskstats|vmstat|modules|interrupts|filesystems|devices|zoneinfo|buddyinfo|slabinfo|softirqs|locks|crypto)|/proc/net(?:/[^/]+){1,2}|/proc/sys(?:/[^/]+)+|/proc/pressure/[^/]+)$");

    // A directory that contains secrets: a recursive walk of one of these reads
    // everything below it whether or not those names appear in the command.
    private static readonly Regex TreeWithSecrets = Rx(
        @"^(?:~[^/]*|/home(?:/[^/]+)?|/root(?:/.*)?|/etc|/etc/(?:ssl|pki|NetworkManager|wireguard)(?:/.*)?|/proc(?:/.*)?|/run/secrets(?:/.*)?)$|(?:^|/)\.(?:ssh|aws|kube|docker|gnupg)(?:/.*)?$");

    /// <summary>
    /// Four dot-separated groups of up to three digits. The range of each group is not checked.
    /// </summary>
    private static readonly Regex Ipv4Literal = Rx(@"^(?:\d{1,3}\.){3}\d{1,3}$");

    /// <summary>
    /// Space-separated spec strings, parsed by R: "=" means the option takes a value.
    /// </summary>
    private const string SystemdCommon =
        "--no-pager --no-legend --full --all --quiet --plain --value --system --type= --state= --lines= --property=";

    private const string DiffOptions =
        "--stat? --shortstat --numstat --name-only --name-status --summary --patch --no-patch --unified= --color? --no-color --ignore-all-space --ignore-space-change --ignore-space-at-eol --ignore-blank-lines --word-diff? --minimal --patience --histogram ";

    /// <summary>
    /// Built on DiffOptions, because log and show accept the diff options as well.
    /// </summary>
    private const string HistoryOptions = DiffOptions +
        "--oneline --graph --decorate? --no-decorate --all --pretty? --format? --abbrev-commit --abbrev? --since= --until= --after= --before= --author= --committer= --grep= --no-merges --merges --first-parent --reverse --follow --date= --branches? --tags? --remotes? --max-count= --skip= --full-diff --source --cherry-pick --left-right --date-order --author-date-order --topo-order --no-walk? --regexp-ignore-case --extended-regexp --fixed-strings --all-match --invert-grep";

    // A kubectl resource word that names Secrets.
    private static readonly Regex SecretKind = Rx(@"(^|,|/)secrets?($|,|/)");

    /// <summary>
    /// Refuses awk programs that mention commands, getline, pipes, environment, process info or
    /// extensions. Any occurrence counts, even inside a string.
    /// </summary>
    private static readonly Regex AwkProgramOperand = Rx(@"system|getline|@|\||ENVIRON|PROCINFO|close\s*\(|fflush|extension\s*\(");

    // yq expressions that read the environment, load files or evaluate code.
    private static readonly Regex YqUnsafe = Rx(@"\benv\b|strenv|envsubst|\bload\b|load_|\beval\b|\bcomments\b.*=", RegexOptions.IgnoreCase);

    // Words an `ss` filter is made of: addresses with or without ranges and
    // brackets, ports as numbers or service names, state names, comparison
    // operators and boolean words. A host name is not among them.
    private static readonly Regex SsFilterWord = Rx(
        @"^(?:state|exclude|established|syn-sent|syn-recv|fin-wait-1|fin-wait-2|time-wait|closed|close-wait|last-ack|listening|closing|connected|synchronized|bucket|big|all|sport|dport|src|dst|and|or|not|eq|neq|ne|gt|lt|ge|le|=|==|!=|>=|<=|:[\w-]+|(?:\d{1,3}\.){3}\d{1,3}(?:/\d{1,2})?(?::[\w-]+)?|\[[0-9A-Fa-f:.]+\](?:/\d{1,3})?(?::[\w-]+)?)$");

    /// <summary>
    /// Every word must be one of these query options. A trailing "=value" is allowed only where
    /// shown.
    /// </summary>
    private static readonly Regex FirewallQuery = Rx(
        @"^--(?:state|get-[a-z-]+|list-[a-z-]+|query-[a-z-]+(?:=\S+)?|info-[a-z-]+=\S+|zone=[\w-]+)$");

    /// <summary>
    /// Every pattern is compiled and culture-invariant, so IgnoreCase does not depend on the system
    /// culture.
    /// </summary>
    private static Regex Rx(string pattern, RegexOptions extra = RegexOptions.None) =>
        new(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant | extra);

    // ------------------------------------------------------------------ sed

    private static bool SedNeedsApproval(IReadOnlyList<string> tokens, out string why)
    {
        // Any script file needs approval, since this check cannot read its contents.
        const string fromFile = "sed reads its script from a file, which this check cannot inspect";
        var scripts = new List<string>();
        bool haveScript = false;
        for (int i = 1; i < tokens.Count; i++)
        {
            var word = tokens[i];
            // "--" is skipped, and any later words are still scanned as options and scripts.
            if (word == "--") continue;
            if (word.StartsWith("--file", StringComparison.Ordinal))
            {
                why = fromFile;
                return true;
            }
            if (word.StartsWith("--expression=", StringComparison.Ordinal))
            {
                scripts.Add(word["--expression=".Length..]);
                haveScript = true;
            }
            else if (word == "--expression")
            {
                if (++i < tokens.Count)
                {
                    scripts.Add(tokens[i]);
                    haveScript = true;
                }
            }
            else if (word.StartsWith("--", StringComparison.Ordinal))
            {
                // Other long options take no script. Their validity is left to the ToolRules
                // check.
                continue;
            }
            else if (word.Length > 1 && word[0] == '-')
            {
                var letters = word[1..];
                // 'f' anywhere in a short cluster means a script file.
                if (letters.Contains('f'))
                {
                    why = fromFile;
                    return true;
                }
                // Text after 'e' in the cluster is the script ("-es/a/b/"). Otherwise the next
                // word is.
                int expression = letters.IndexOf('e');
                if (expression >= 0)
                {
                    var attached = letters[(expression + 1)..];
                    if (attached.Length > 0)
                    {
                        scripts.Add(attached);
                        haveScript = true;
                    }
                    else if (++i < tokens.Count)
                    {
                        scripts.Add(tokens[i]);
                        haveScript = true;
                    }
                }
                else if (letters.EndsWith('l'))
                {
                    i++;
                }
            }
            else if (!haveScript)
            {
                scripts.Add(word);
                haveScript = true;
            }
        }
        foreach (var script in scripts)
        {
            // Every collected script must be one simple non-writing command. Several commands in
            // one script, or the w, e, r commands and flags, need approval.
            if (!SedSafeScript.IsMatch(script))
            {
                why = "sed script is not a plainly non-executing form (sed can run commands and write files)";
                return true;
            }
        }
        why = "";
        return false;
    }

    // ------------------------------------------------------------------ public surface

    private static bool IsInspectionOnlyInvocation(string name, IReadOnlyList<string> tokens)
    {
        // A single help or version option on its own never does anything else. A shell, editor or
        // interpreter reads a short option such as -h or -v as a mode and still starts, so for those
        // only --help and --version count.
        if (tokens.Count == 2 && InspectionOnlyOptions.Contains(tokens[1])
            && (tokens[1].StartsWith("--", StringComparison.Ordinal) || !InherentlyUnsafeCommand.IsMatch(name))) return true;
        if (!name.Equals("command", StringComparison.OrdinalIgnoreCase) || tokens.Count < 3) return false;
        // "command -v/-V NAME" only reports where a name resolves. Every name must be a plain
        // word, not an option.
        return tokens[1] is "-v" or "-V" && tokens.Skip(2).All(IsShellName);
    }

    /// <summary>
    /// Letters, digits and + - . : _ only, and no leading dash, so the name cannot be read as an
    /// option or carry shell syntax.
    /// </summary>
    private static bool IsShellName(string value) =>
        !string.IsNullOrWhiteSpace(value) && value[0] != '-'
        && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '+' or '-' or '.' or ':' or '_');

    public static CommandVerdict Classify(string command) =>
        Why(command) != null ? CommandVerdict.NeedsApproval : CommandVerdict.ReadOnly;

    internal static bool IsHiddenRune(Rune rune)
    {
        // Control characters, line and paragraph separators, and format characters (such as
        // zero-width and bidi marks) change what the terminal shows without being visible.
        if (Rune.IsControl(rune)) return true;
        var category = Rune.GetUnicodeCategory(rune);
        return category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format;
    }

    public static string WithoutHiddenCharacters(string text)
    {
        var kept = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            // Tab, LF and CR survive stripping. Why refuses all three on its own, with clearer
            // reasons.
            if (rune.Value is 9 or 10 or 13 || !IsHiddenRune(rune))
            {
                kept.Append(rune.ToString());
            }
        }
        return kept.ToString();
    }

    internal static bool ContainsTerminalControlCharacter(string? command)
    {
        if (command == null) return false;
        foreach (var rune in command.EnumerateRunes())
        {
            // Tab, LF and CR are skipped here for the same reason, so the hidden-character message
            // is not given for them.
            if (rune.Value is not (9 or 10 or 13) && IsHiddenRune(rune)) return true;
        }
        return false;
    }

    /// <summary>
    /// The reason for InherentlyUnsafeCommand mentions "interactive" but covers shells and editors,
    /// so it is excluded. Otherwise vim would be treated as merely long-running.
    /// </summary>
    public static bool NeverReturns(string? guardReason) =>
        guardReason != null
        && !guardReason.Contains("can change the system, open an interactive session", StringComparison.Ordinal)
        && (guardReason.Contains("interactive", StringComparison.OrdinalIgnoreCase)
            || guardReason.Contains("never returns", StringComparison.OrdinalIgnoreCase)
            || guardReason.Contains("loops forever", StringComparison.OrdinalIgnoreCase));

    public static CommandRiskAssessment Assess(string command, bool modelSaysMutates, string? guardReason = null, bool powerShell = false)
    {
        // Uses the guard for the matching shell unless the caller already has a reason, so a
        // reason is never computed twice.
        guardReason ??= powerShell ? PowerShellCommandGuard.Why(command) : Why(command);
        if (!modelSaysMutates && guardReason == null)
        {
            return new CommandRiskAssessment(CommandRiskLevel.ReadOnly, "No side effects detected");
        }
        // Order matters. Secret and device reasons outrank the critical-action pattern, which
        // outranks the long-running check, and anything left is Elevated.
        if (guardReason != null
            && (guardReason.Contains("secret", StringComparison.OrdinalIgnoreCase)
                || guardReason.Contains("device", StringComparison.OrdinalIgnoreCase)))
        {
            return new CommandRiskAssessment(CommandRiskLevel.Critical, "May expose secrets or sensitive devices");
        }
        if (CriticalAction.IsMatch(command))
        {
            return new CommandRiskAssessment(CommandRiskLevel.Critical, "May delete data or change critical system settings");
        }
        // A command that only hangs or waits counts as Low, but only when the model does not also
        // say it changes something.
        if (!modelSaysMutates && guardReason != null
            && (guardReason.Contains("interactive", StringComparison.OrdinalIgnoreCase)
                || guardReason.Contains("never returns", StringComparison.OrdinalIgnoreCase)
                || guardReason.Contains("loops forever", StringComparison.OrdinalIgnoreCase)
                || guardReason.Contains("waiting", StringComparison.OrdinalIgnoreCase)))
        {
            return new CommandRiskAssessment(CommandRiskLevel.Low, "May wait for input or keep running");
        }
        return new CommandRiskAssessment(CommandRiskLevel.Elevated, "May change the system");
    }

    // ------------------------------------------------------------------ shell splitting

    private static bool TrySplitShellSegments(string command, out List<string> segments) =>
        TrySplitShellParts(command, out segments, out _);

    private static bool TrySplitShellParts(string command, out List<string> segments, out List<string> operators)
    {
        segments = new List<string>();
        operators = new List<string>();
        int start = 0;
        char quote = '\0';
        bool escaped = false;
        for (int i = 0; i < command.Length; i++)
        {
            char ch = command[i];
            if (escaped)
            {
                escaped = false;
                continue;
            }
            // Inside single quotes a backslash is literal and does not escape the closing quote,
            // matching the shell.
            if (ch == '\\' && quote != '\'')
            {
                escaped = true;
                continue;
            }
            if (quote != '\0')
            {
                if (ch == quote) quote = '\0';
                continue;
            }
            if (ch is '"' or '\'')
            {
                quote = ch;
                continue;
            }
            // "&&" and "||" are two-character operators, and ";" and "|" are one character. A lone
            // '&' is not a separator here, and Forbidden refuses it before splitting.
            int length = ch switch
            {
                '&' when i + 1 < command.Length && command[i + 1] == '&' => 2,
                '|' when i + 1 < command.Length && command[i + 1] == '|' => 2,
                ';' or '|' => 1,
                _ => 0,
            };
            if (length == 0) continue;
            segments.Add(command[start..i]);
            operators.Add(command.Substring(i, length));
            // Moves past the whole operator so that the second '&' of "&&" does not start another
            // segment.
            i += length - 1;
            start = i + 1;
        }
        // An unclosed quote or a trailing backslash makes the split fail, so a segment boundary
        // hidden inside an open quote can never be guessed.
        if (quote != '\0' || escaped) return false;
        segments.Add(command[start..]);
        return true;
    }

    /// <summary>
    /// Rewrites a classified read-only command so each segment runs with a fixed
    /// environment, builtins run in a clean bash, and git cannot run helpers or hooks.
    /// </summary>
    internal static string PrepareReadOnlyExecution(string command, bool powerShell = false)
    {
        const string notClassified = "Only a classified read-only command can be prepared.";
        if (powerShell)
        {
            if (PowerShellCommandGuard.Why(command) != null) throw new InvalidOperationException(notClassified);
            return command;
        }
        // Classification is repeated here, so only text that Why accepts is rewritten. Preparing
        // an unchecked command throws.
        if (Why(command) != null || !TrySplitShellParts(command, out var segments, out var operators))
        {
            throw new InvalidOperationException(notClassified);
        }
        var prepared = new StringBuilder(command.Length + segments.Count * 64);
        for (int i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // Leading locale assignments are split off and placed after the fixed prefix. The
            // locale values are kept, while every other variable comes from the trusted prefix.
            var locale = SafeLocalePrefix.Match(segment);
            var body = segment[locale.Length..];
            string? name = TryTokenize(body.Trim(), out var tokens) && tokens.Count > 0 && TryNormalizeExecutable(tokens[0], out var normalized)
                ? normalized
                : null;
            var assignments = segment[..locale.Length].Trim();
            // Every segment, including each side of a pipe, gets its own env reset. The reset
            // applies only to the process it prefixes.
            prepared.Append(TrustedExternalPrefix);
            if (assignments.Length > 0) prepared.Append(assignments).Append(' ');
            if (name != null && ShellBuiltins.Contains(name))
            {
                // Builtins go to bash by absolute path with no startup files. The body is passed
                // as one single-quoted word, so any functions or aliases of the calling shell are
                // never consulted.
                prepared.Append("/bin/bash --noprofile --norc -c ").Append(ShellQuote(body.Trim()));
            }
            else
            {
                if (name != null && name.Equals("git", StringComparison.OrdinalIgnoreCase))
                {
                    // No system or global git config, cat as pager, no credential prompt and no
                    // optional locks. This keeps a read from consulting outside config or waiting
                    // for input.
                    prepared.Append("GIT_CONFIG_NOSYSTEM=1 GIT_CONFIG_GLOBAL=/dev/null GIT_PAGER=cat GIT_TERMINAL_PROMPT=0 GIT_OPTIONAL_LOCKS=0 ");
                }
                else if (name is "systemctl" or "journalctl")
                {
                    prepared.Append("SYSTEMD_PAGER=cat ");
                }
                // For anything other than git, this returns the body unchanged.
                prepared.Append(WithReadOnlyToolGuards(body, name));
            }
            if (i < operators.Count)
            {
                prepared.Append(operators[i]);
                // The operator is written without the spacing around it, and one space is restored
                // when the next segment began with whitespace. For example, "ls | wc" comes out
                // with a space before wc.
                if (i + 1 < segments.Count && segments[i + 1].Length > 0 && char.IsWhiteSpace(segments[i + 1][0]))
                {
                    prepared.Append(' ');
                }
            }
        }
        return prepared.ToString();
    }

    /// <summary>
    /// Closes the quote, emits a double-quoted single quote, and reopens. For example, it's becomes
    /// 'it'"'"'s'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";

    private static string WithReadOnlyToolGuards(string body, string? name)
    {
        // The -c options must come right after "git". Placed later, they would be read as options
        // of the subcommand.
        string guards = name?.ToLowerInvariant() == "git" ? " -c core.fsmonitor=false -c core.hooksPath=/dev/null" : "";
        if (guards.Length == 0) return body;
        var guarded = body;
        // Only diff, log and show can run external diff or textconv drivers, so only they get the
        // two extra switches, placed after the subcommand word.
        if (TryTokenize(body, out var tokens) && tokens.Count >= 2 && tokens[1] is "diff" or "log" or "show")
        {
            // The offset is taken on the original body before the git -c options are inserted. The
            // -c options go in afterwards at the first word end, which lies before this offset, so
            // it stays valid. For example, "git log -1" becomes "git -c core.fsmonitor=false -c
            // core.hooksPath=/dev/null log --no-ext-diff --no-textconv -1".
            int afterOperation = NextShellWordEnd(body, FirstShellWordEnd(body));
            guarded = body.Insert(afterOperation, " --no-ext-diff --no-textconv");
        }
        return guarded.Insert(FirstShellWordEnd(guarded), guards);
    }

    private static int FirstShellWordEnd(string value) => NextShellWordEnd(value, 0);

    private static int NextShellWordEnd(string value, int offset)
    {
        char quote = '\0';
        bool escaped = false;
        bool inWord = false;
        for (int i = offset; i < value.Length; i++)
        {
            char ch = value[i];
            // Leading whitespace is skipped, so the returned index is the end of the next word,
            // not of the gap before it.
            if (!inWord && char.IsWhiteSpace(ch)) continue;
            inWord = true;
            if (escaped) escaped = false;
            else if (quote != '\'' && ch == '\\') escaped = true;
            else if (quote == '\0' && (ch is '"' or '\'')) quote = ch;
            else if (quote == ch) quote = '\0';
            else if (quote == '\0' && char.IsWhiteSpace(ch)) return i;
        }
        return value.Length;
    }

    // ------------------------------------------------------------------ classification

    /// <summary>
    /// The reason the command may not run without approval, or null when it is a
    /// known read-only inspection.
    /// </summary>
    public static string? Why(string command)
    {
        // Order matters in this method. Cheap whole-text refusals come first, then Forbidden and
        // SensitivePath on the text with harmless redirections removed, then per-segment word
        // checks.
        if (string.IsNullOrWhiteSpace(command)) return "empty command";
        var trimmed = command.Trim();
        // Only one line is accepted. A newline would start a second command that the segment split
        // does not see.
        if (trimmed.Contains('\n') || trimmed.Contains('\r')) return "more than one line";
        if (ContainsTerminalControlCharacter(trimmed)) return "contains a terminal control character";
        // Only the plain space is accepted as whitespace. A tab or a Unicode space would split
        // words differently in the shell than in this parser.
        if (trimmed.Any(ch => ch != ' ' && char.IsWhiteSpace(ch)))
        {
            return "contains a tab or a space character the shell does not split on";
        }
        // "2>/dev/null", "2>&1" and "</dev/null" are replaced by a space before Forbidden runs, so
        // its '>' and '&' checks only hit real redirections.
        var checkedText = HarmlessRedirect.Replace(trimmed, " ");
        var forbidden = Forbidden.Match(checkedText);
        if (forbidden.Success) return "contains '" + forbidden.Value.Trim() + "'";
        // SensitivePath is tested on the whole text as well as per word, because quoting can hide
        // a name from the per-word pass, for example "/etc/'sha'dow".
        if (SensitivePath.IsMatch(checkedText)) return "touches a file that may hold secrets";
        if (!TrySplitShellSegments(checkedText, out var segments)) return "unclosed quote or escape";

        foreach (var rawSegment in segments)
        {
            var segment = rawSegment.Trim();
            if (segment.Length == 0) return "empty pipeline segment";
            if (!TryTokenize(segment, out var tokens, out var globWords, out var braces))
            {
                return "uses dynamic shell expansion or has an unclosed quote/escape";
            }
            if (braces) return "uses brace expansion, so what runs is not what is written here";
            if (tokens.Count == 0) return "empty pipeline segment";

            // Skips leading "NAME=value" words. Each must be a plain locale setting. Any other
            // assignment, such as PATH=... or LD_PRELOAD=..., needs approval.
            int first = 0;
            for (; first < tokens.Count && EnvironmentAssignment.IsMatch(tokens[first]); first++)
            {
                if (!SafeLocaleAssignment.IsMatch(tokens[first])) return "environment assignment can change command execution";
            }
            // A segment that is only assignments would set shell variables that persist. The
            // raw-text check also catches "A=b" forms that the tokenizer joined differently.
            if (first == tokens.Count || (first == 0 && PersistentAssignment.IsMatch(segment)))
            {
                return "persistent shell variable assignment";
            }
            if (!TryNormalizeExecutable(tokens[first], out var name))
            {
                return "executable name uses dynamic or ambiguous shell syntax";
            }

            var words = tokens.Skip(first).ToArray();
            // Rebuilt from the normalized name, so "/usr/bin/GIT push" is matched by the "git"
            // BadArgs pattern exactly like "git push".
            var normalizedCommand = string.Join(' ', new[] { name }.Concat(words.Skip(1)));
            // Path checks run on every token after "."/".." folding, so "/etc/./shadow" and
            // "/tmp/../etc/shadow" are caught.
            var paths = tokens.Select(NormalizePathWord).ToArray();
            if (paths.Any(p => SensitivePath.IsMatch(p))) return "touches a file that may hold secrets";
            if (paths.Any(p => p.Contains("/dev/tcp/", StringComparison.Ordinal) || p.Contains("/dev/udp/", StringComparison.Ordinal)))
            {
                return "opens a network connection, which sends data off the host";
            }
            // Device nodes other than null and the std streams are refused, whether the device is
            // a bare word, an option value after '=', or input after '<'.
            if (paths.Any(p => DeviceWord.IsMatch(p))) return "touches a device node";
            if (!ClassifiedInspectionCommands.Contains(name)) return "'" + name + "' is not a locally classified read-only command";

            // Commands that only look at names, sizes and times skip the content checks. ls of a
            // secret directory is still caught by SensitivePath above.
            if (!MetadataOnly.Contains(name))
            {
                if (globWords.Any(i => GlobReachesSecrets(tokens[i]))) return "a wildcard here can reach a file that may hold secrets";
                if (paths.Any(p => !ProcessFileIsPlain(p))) return "touches a file that may hold secrets";
                // A recursive grep or diff needs approval when it starts at a tree holding secrets
                // or at an absolute or home-relative wildcard, because such a read reaches files
                // whose names never appear in the command.
                if (ReadsRecursively(name, words)
                    && (paths.Any(IsTreeWithSecrets) || globWords.Any(i => tokens[i][0] is '/' or '~')))
                {
                    return "a recursive read here can reach files that may hold secrets";
                }
            }

            // A lone --help, --version, -h or -V (only the long two for a shell, editor or
            // interpreter), and "command -v NAME", skip all later argument rules.
            if (IsInspectionOnlyInvocation(name, words)) continue;

            if (name.Equals("git", StringComparison.OrdinalIgnoreCase)
                && (words.Length < 2 || !ReadOnlyGitOperations.Contains(words[1])))
            {
                return "git operation is not a classified inspection operation";
            }
            // Some of these names are in the classified set only so that this message, not the
            // generic one, is the reason given.
            if (InherentlyUnsafeCommand.IsMatch(name))
            {
                return "'" + name + "' can change the system, open an interactive session, or execute opaque code";
            }
            // Covers awk's system() and pipes through word matching. The ToolRules operand check
            // adds getline, ENVIRON and the rest.
            if (name.Equals("awk", StringComparison.OrdinalIgnoreCase)
                && words.Skip(1).Any(w => Regex.IsMatch(w, @"\bsystem\s*\(|\|")))
            {
                return "awk program can execute an external command";
            }
            if (name.Equals("sed", StringComparison.OrdinalIgnoreCase) && SedNeedsApproval(words, out var sedReason))
            {
                return sedReason;
            }
            // Caught here as well as in BadArgs, because BadArgs matches against the rebuilt
            // command, where quoting around the escape is gone.
            if (TerminalEscapeText.IsMatch(segment)
                && (name == "printf" || (name == "echo" && EchoInterpretsEscapes.IsMatch(segment))))
            {
                return name + " generates terminal control sequences";
            }
            foreach (var (tool, pattern, reason) in BadArgs)
            {
                // Several entries can share a tool, and the first matching one supplies the
                // reason, so the order of BadArgs decides which message the operator sees.
                if (tool != name || !pattern.IsMatch(normalizedCommand)) continue;
                // A matching apt action or dpkg action is let through when it is a simulation. The
                // ToolRules After check still insists on the simulation flag.
                if (name is "apt" or "apt-get" && AptSimulation.IsMatch(normalizedCommand)) continue;
                if (name == "dpkg" && DpkgSimulationBeforeAction.IsMatch(normalizedCommand)) continue;
                return reason;
            }
            // Passing BadArgs is not enough. The arguments must also fit a known form, so unknown
            // options need approval.
            var unknown = WhyNotKnownForm(name, words);
            if (unknown != null) return unknown;
        }
        return null;
    }

    private static bool TryNormalizeExecutable(string token, out string name)
    {
        name = token;
        // "[" is the only accepted name containing a bracket.
        if (token == "[") return true;
        // Quotes, globs, escapes and expansion characters in the command word would make what runs
        // depend on the shell rather than on the text here.
        if (token.Length == 0 || token.IndexOfAny(new[] { '$', '`', '\\', '*', '?', '[', ']', '{', '}', '\'', '"' }) >= 0) return false;
        int slash = token.LastIndexOf('/');
        if (slash >= 0)
        {
            // A path is accepted only from the four standard binary directories. "./ls" or
            // "/tmp/cat" would run an arbitrary file under a harmless name.
            if (token[..slash] is not ("/bin" or "/usr/bin" or "/sbin" or "/usr/sbin")) return false;
            name = token[(slash + 1)..];
        }
        if (!IsShellName(name)) return false;
        // Names are compared in lower case from here on. The BadArgs tool names are written in
        // lower case to match.
        name = name.ToLowerInvariant();
        return true;
    }

    private static bool TryTokenize(string text, out IReadOnlyList<string> tokens) =>
        TryTokenize(text, out tokens, out _, out _);

    /// <summary>
    /// Splits a segment into words with quotes removed. Refuses variables,
    /// subshells, history expansion and words that begin with '='. Reports which
    /// words hold an unquoted wildcard and whether any brace expansion is present.
    /// </summary>
    private static bool TryTokenize(string text, out IReadOnlyList<string> tokens, out List<int> globWords, out bool braces)
    {
        globWords = new List<int>();
        braces = false;
        bool wordHasGlob = false;
        bool inBrace = false;
        var words = new List<string>();
        var current = new StringBuilder();
        char quote = '\0';
        bool escaped = false;
        bool inWord = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (escaped)
            {
                current.Append(ch);
                escaped = false;
                inWord = true;
                continue;
            }
            if (quote != '\'' && ch == '\\')
            {
                escaped = true;
                inWord = true;
                continue;
            }
            if (quote == '\0' && (ch is '\'' or '"'))
            {
                quote = ch;
                inWord = true;
                continue;
            }
            if (quote == ch)
            {
                quote = '\0';
                inWord = true;
                continue;
            }
            // '$' is refused outside single quotes, so no variable, arithmetic or command
            // substitution survives into a word.
            if (quote != '\'' && ch == '$')
            {
                tokens = Array.Empty<string>();
                return false;
            }
            bool subshell = quote == '\0' && (ch is '(' or ')');
            // An unquoted word starting with "=x" is refused. A lone "=" or "==" as a test
            // operator stays allowed.
            bool leadingEquals = quote == '\0' && ch == '=' && !inWord
                && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]) && text[i + 1] != '=';
            // '!' followed by a non-space is history expansion in an interactive shell. A bare "!"
            // or "!=" is allowed, and single quotes protect it.
            bool historyBang = quote != '\'' && ch == '!'
                && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]) && text[i + 1] != '=';
            if (subshell || leadingEquals || historyBang)
            {
                tokens = Array.Empty<string>();
                return false;
            }
            if (quote == '\0' && char.IsWhiteSpace(ch))
            {
                if (inWord)
                {
                    if (wordHasGlob) globWords.Add(words.Count);
                    words.Add(current.ToString());
                    current.Clear();
                    inWord = false;
                }
                wordHasGlob = false;
                inBrace = false;
                continue;
            }
            if (quote == '\0')
            {
                // A glob character is noted only when unquoted, since the shell expands nothing
                // inside quotes. The word's index is recorded when the word ends.
                if (ch is '*' or '?' or '[') wordHasGlob = true;
                if (ch == '{') inBrace = true;
                // A comma after an unquoted '{', or ".." as in "{1..3}", marks brace expansion. A
                // lone "{" or "{}" as find uses it does not.
                if (inBrace && (ch == ',' || (ch == '.' && current.Length > 0 && current[current.Length - 1] == '.')))
                {
                    braces = true;
                }
            }
            current.Append(ch);
            inWord = true;
        }
        if (escaped || quote != '\0')
        {
            tokens = Array.Empty<string>();
            return false;
        }
        if (inWord)
        {
            if (wordHasGlob) globWords.Add(words.Count);
            words.Add(current.ToString());
        }
        tokens = words;
        return true;
    }

    // ------------------------------------------------------------------ paths and wildcards

    internal static string NormalizePathWord(string word)
    {
        // Words without a slash are returned unchanged, so plain names and options cost nothing.
        if (!word.Contains('/')) return word;
        var parts = word.Split('/');
        var kept = new List<string>(parts.Length);
        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            // Empty inner parts collapse, so "/etc//shadow" becomes "/etc/shadow". The leading
            // empty part (absolute path) and a trailing one (from "dir/") are kept.
            if (i > 0 && i < parts.Length - 1 && part.Length == 0) continue;
            // "." parts are dropped, except as the first part, so "./x" keeps its relative form.
            if (i > 0 && part == ".") continue;
            // ".." removes the previous part unless that part is the root marker or another "..".
            // For example, "/etc/x/../shadow" becomes "/etc/shadow", while "../../a" and "/.."
            // keep their "..", because kept.Count must exceed 1.
            if (i > 0 && part == ".." && kept.Count > 1 && kept[^1] != "..")
            {
                kept.RemoveAt(kept.Count - 1);
            }
            else
            {
                kept.Add(part);
            }
        }
        return string.Join('/', kept);
    }

    internal static bool GlobCouldName(string part, string name, bool matchLeadingDot = false)
    {
        if (!IsGlobPart(part)) return part.Equals(name, StringComparison.OrdinalIgnoreCase);
        // Follows shell globbing: "*" does not match a leading dot, so "*rc" cannot name ".npmrc",
        // but ".*rc" can.
        if (!matchLeadingDot && name[0] == '.' && part[0] != '.') return false;
        try
        {
            return Regex.IsMatch(name, "^" + GlobToRegex(part) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        catch (ArgumentException)
        {
            // A glob that becomes an invalid regex is counted as able to name the secret, so a
            // malformed bracket fails toward approval.
            return true;
        }
    }

    private static bool IsGlobPart(string part) => part.IndexOfAny(new[] { '*', '?', '[' }) >= 0;

    private static bool GlobReachesSecrets(string word)
    {
        int glob = word.IndexOfAny(new[] { '*', '?', '[' });
        int start = word.LastIndexOfAny(new[] { '=', '<' }, glob < 0 ? word.Length - 1 : glob) + 1;
        var parts = NormalizePathWord(word[start..]).Split('/');
        // Any wildcard under /proc is refused, because it could reach a per-process environ or fd
        // entry that PlainProcessFile would otherwise filter.
        if (parts.Length > 1 && parts[0].Length == 0 && GlobCouldName(parts[1], "proc") && parts.Skip(1).Any(IsGlobPart))
        {
            return true;
        }
        return PatternReachesSecrets(parts, SensitiveNames, false);
    }

    internal static bool PatternReachesSecrets(string[] parts, IReadOnlyList<string> names, bool matchLeadingDot)
    {
        int last = parts.Length - 1;
        for (int i = 0; i < last; i++)
        {
            var part = parts[i];
            if ((matchLeadingDot || part.Trim('*').Length > 0)
                && SecretDirectories.Any(directory => GlobCouldName(part, directory, matchLeadingDot)))
            {
                return true;
            }
        }
        var final = parts[last];
        // A last part without a wildcard was already covered by the SensitivePath check on the
        // whole word.
        if (final.Length == 0 || !IsGlobPart(final)) return false;
        if (final.Trim('*').Length == 0)
        {
            var directories = parts[..last];
            return directories.Any(IsGlobPart)
                || DirectoryOfSecrets.IsMatch(string.Join('/', directories).Replace('\\', '/'));
        }
        return names.Any(name => GlobCouldName(final, name, matchLeadingDot));
    }

    private static bool ProcessFileIsPlain(string path)
    {
        // Only the text after the last '=' or '<' is the path, as in "--file=/proc/1/environ".
        var target = path[(path.LastIndexOfAny(new[] { '=', '<' }) + 1)..];
        bool climbed = false;
        // A relative "../" chain can climb to the root, so "../../proc/1/environ" is judged as
        // "/proc/1/environ".
        while (target.StartsWith("../", StringComparison.Ordinal))
        {
            target = target[3..];
            climbed = true;
        }
        if (climbed) target = "/" + target;
        // Anything outside /proc is left to the other checks. Inside /proc, only the listed files
        // and directories are plain.
        if (target != "/proc" && !target.StartsWith("/proc/", StringComparison.Ordinal)) return true;
        return PlainProcessFile.IsMatch(target);
    }

    private static bool IsTreeWithSecrets(string path)
    {
        var trimmed = path.TrimEnd('/');
        // "/" or "///" trims to empty and counts as a tree with secrets, since a recursive read
        // from the root reaches everything. An empty word does not count.
        return trimmed.Length != 0 ? TreeWithSecrets.IsMatch(trimmed) : path.Length > 0;
    }

    private static bool ReadsRecursively(string name, IReadOnlyList<string> tokens)
    {
        if (name is not ("grep" or "diff")) return false;
        for (int i = 1; i < tokens.Count; i++)
        {
            var word = tokens[i];
            if (word == "--") break;
            if (word.StartsWith("--", StringComparison.Ordinal))
            {
                int eq = word.IndexOf('=');
                var option = eq >= 0 ? word[..eq] : word;
                // GNU accepts any unambiguous prefix, so "--rec" or "--derefer" mean recursive.
                // Four characters is the shortest prefix counted here.
                if (option.Length >= 4
                    && ("--recursive".StartsWith(option, StringComparison.Ordinal)
                        || "--dereference-recursive".StartsWith(option, StringComparison.Ordinal)))
                {
                    return true;
                }
                // For grep, "--directories=recurse", its prefix forms, and the two-word form all
                // turn on recursion.
                if (name == "grep" && option.Length >= 3 && "--directories".StartsWith(option, StringComparison.Ordinal))
                {
                    var value = eq >= 0 ? word[(eq + 1)..] : i + 1 < tokens.Count ? tokens[i + 1] : "";
                    if (value == "recurse") return true;
                }
            }
            else if (word.Length >= 2 && word[0] == '-')
            {
                // Any short cluster containing r or R is taken as recursive ("-rn", "-Rl"), even
                // where that letter means something else for diff.
                if (word.Contains('r') || word.Contains('R')) return true;
                // "-d recurse" as separate words is grep's short spelling of --directories.
                if (name == "grep" && word.EndsWith('d') && i + 1 < tokens.Count && tokens[i + 1] == "recurse") return true;
            }
        }
        return false;
    }

    private static string GlobToRegex(string glob)
    {
        var regex = new StringBuilder(glob.Length + 8);
        for (int i = 0; i < glob.Length; i++)
        {
            char ch = glob[i];
            if (ch == '*')
            {
                regex.Append(".*");
                continue;
            }
            if (ch == '?')
            {
                regex.Append('.');
                continue;
            }
            if (ch != '[')
            {
                regex.Append(Regex.Escape(ch.ToString()));
                continue;
            }
            // A '[' with no later ']' is a literal bracket in the shell, so it is escaped rather
            // than opened as a set.
            if (glob.IndexOf(']', i + 1) < 0)
            {
                regex.Append("\\[");
                continue;
            }
            // "!" or "^" after '[' negates the set. A ']' right after it is a member, not the end,
            // so the search for the closing bracket starts one later.
            int first = i + 1 < glob.Length && (glob[i + 1] is '!' or '^') ? i + 2 : i + 1;
            int close = first < glob.Length && glob[first] == ']' ? glob.IndexOf(']', first + 1) : glob.IndexOf(']', first);
            if (close < 0)
            {
                regex.Append("\\[");
                continue;
            }
            var set = glob[(i + 1)..close];
            // A POSIX class ("[:alpha:]"), equivalence class or collating symbol is not
            // translated. The whole bracket becomes '.', one arbitrary character, which can only
            // widen what the glob may name.
            if (set.Contains("[:", StringComparison.Ordinal) || set.Contains("[=", StringComparison.Ordinal) || set.Contains("[.", StringComparison.Ordinal))
            {
                var terminator = set.Contains("[:", StringComparison.Ordinal) ? ":]" : set.Contains("[=", StringComparison.Ordinal) ? "=]" : ".]";
                int classEnd = glob.IndexOf(terminator, i + 1, StringComparison.Ordinal);
                if (classEnd >= 0)
                {
                    // The set ends at the first ']' after the class terminator, so "[[:digit:]x]"
                    // is consumed whole.
                    int after = glob.IndexOf(']', classEnd + 2);
                    if (after >= 0) close = after;
                }
                regex.Append('.');
                i = close;
                continue;
            }
            if (set.StartsWith('!')) set = "^" + set[1..];
            // Backslash and '[' inside a set are escaped, because .NET would read them as escapes
            // or nested classes.
            regex.Append('[').Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
            i = close;
        }
        return regex.ToString();
    }

    // ------------------------------------------------------------------ word rules

    /// <summary>
    /// One level of a command's argument rules. <see cref="Sub"/> selects the next
    /// level (git → status); a <see cref="Bare"/> level may also end without one.
    /// </summary>
    private sealed class ToolRule
    {
        /// <summary>
        /// Getopt-style letters for this level. See R for the markers.
        /// </summary>
        public string Short = "";
        public HashSet<string> Flags = new();
        public HashSet<string> Valued = new();
        public HashSet<string> Optional = new();
        /// <summary>
        /// The most operands this level takes. int.MaxValue means no limit.
        /// </summary>
        public int MaxOperands = int.MaxValue;
        public bool Words;
        /// <summary>
        /// Checks each operand at this level. Any non-null result is the reason to refuse.
        /// </summary>
        public Func<string, string?>? Operand;
        public Dictionary<string, ToolRule>? Sub;
        public bool Bare;
        /// <summary>
        /// Runs after all words, with the options seen and this level's operand count.
        /// </summary>
        public Func<HashSet<string>, int, string?>? After;
        /// <summary>
        /// The known '+' options. true means the option takes a value.
        /// </summary>
        public Dictionary<string, bool>? Plus;
    }

    // Builds a rule. Short options are getopt letters (':' takes a value, '::' an
    // attached optional one, '#' allows -N); long options ending in '=' take a
    // value, those ending in '?' an optional attached one.
    private static ToolRule R(
        string shorts = "", string longs = "", int max = int.MaxValue,
        Func<string, string?>? operand = null, Dictionary<string, ToolRule>? sub = null,
        bool bare = false, bool words = false, Func<HashSet<string>, int, string?>? after = null,
        Dictionary<string, bool>? plus = null)
    {
        var rule = new ToolRule { Short = shorts, MaxOperands = max, Operand = operand, Sub = sub, Bare = bare, Words = words, After = after, Plus = plus };
        foreach (var name in longs.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A long-option spec ending in '=' always takes a value, one ending in '?' takes an
            // optional attached value, and any other spec is a bare flag.
            if (name.EndsWith('=')) rule.Valued.Add(name[..^1]);
            else if (name.EndsWith('?')) rule.Optional.Add(name[..^1]);
            else rule.Flags.Add(name);
        }
        return rule;
    }

    private static Dictionary<string, ToolRule> Subs(params (string Names, ToolRule Rule)[] all)
    {
        var subs = new Dictionary<string, ToolRule>(StringComparer.Ordinal);
        foreach (var (names, rule) in all)
        {
            foreach (var name in names.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // One rule object is shared by every alias, so "container ls", "ps" and "list" all
                // allow the same options.
                subs[name] = rule;
            }
        }
        return subs;
    }

    private static string? OnlyAddress(string word) =>
        Ipv4Literal.IsMatch(word) ? null : "a name is data leaving the host";

    private static string? OnlyNumber(string word) =>
        word.All(char.IsAsciiDigit) ? null : "only an interval and a count are understood here";

    private static string? NotANumber(string word) =>
        word.All(char.IsAsciiDigit) ? "a number here is a repeat interval and loops forever" : null;

    private static string? NeedsOption(HashSet<string> seen, params string[] any) =>
        any.Any(seen.Contains) ? null : "this form is only known together with " + any[0];

    private static ToolRule ContainerTool()
    {
        // A max of 0 means these forms take no operands, so "docker ps NAME" is refused.
        var ls = R("aqlsf:n:", "--all --quiet --latest --size --no-trunc --filter= --format= --last=", 0);
        var images = R("aqf:", "--all --quiet --digests --no-trunc --filter= --format=", 1);
        var logs = R("tn:", "--tail= --since= --until= --timestamps --details", 1);
        var stats = R("a", "--no-stream --all --no-trunc --format=");
        var top = R("", "", 1);
        var port = R("", "", 2);
        var system = R("", "", sub: Subs(("df", R("v", "--verbose --format=", 0)), ("info", R("f:", "--format=", 0))));
        var net = R("", "", 1);
        var history = R("qH", "--human --no-trunc --quiet --format=", 1);
        var listing = R("qf:", "--quiet --no-trunc --filter= --format=", 0);
        var tool = R("", "", max: int.MaxValue, sub: Subs(
            ("ps", ls), ("images", images), ("logs", logs), ("stats", stats), ("top", top), ("port", port),
            ("diff", net), ("history", history), ("version", R("f:", "--format=", 0)),
            ("info", R("f:", "--format=", 0)), ("events", R("f:", "--since= --until= --filter= --format=", 0)),
            ("container", R("", "", max: int.MaxValue, sub: Subs(("ls ps list", ls), ("logs", logs), ("top", top), ("port", port), ("diff", net), ("stats", stats)))),
            ("image", R("", "", max: int.MaxValue, sub: Subs(("ls list", images), ("history", history)))),
            ("network", R("", "", max: int.MaxValue, sub: Subs(("ls list", listing)))),
            ("volume", R("", "", max: int.MaxValue, sub: Subs(("ls list", listing)))),
            ("system", system)));
        return tool;
    }

    private static ToolRule AptTool(bool withQueries)
    {
        // Mutating apt actions are allowed only with a simulation flag, which the After check
        // below demands.
        var simulate = R(after: NeedsSimulation);
        var list = R("a", "--installed --upgradable --all-versions", max: int.MaxValue);
        var q = R("a", "--full --names-only --installed", max: int.MaxValue);
        var rules = new List<(string Names, ToolRule Rule)>
        {
            ("upgrade dist-upgrade full-upgrade install remove purge autoremove reinstall", simulate),
        };
        // apt-get gets no list/search/show levels. Those live under apt-cache.
        if (withQueries) rules.Add(("list", list));
        if (withQueries) rules.Add(("search show policy depends rdepends", q));
        return R("sq", "--simulate --just-print --dry-run --recon --no-act --quiet?", max: int.MaxValue, sub: Subs([.. rules]));

        static string? NeedsSimulation(HashSet<string> seen, int operands) =>
            NeedsOption(seen, "-s", "--simulate", "--just-print", "--dry-run", "--recon", "--no-act");
    }

    // A plain table or family name; anything else nft would parse as more of its script.
    private static string? NftWord(string word) => word.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? null : "nft would read this as more of its script";

    // An `ss` filter word; a host name would be looked up on the network.
    private static string? SsFilter(string word) =>
        SsFilterWord.IsMatch(word) ? null : "ss looks a name up on the network";

    // A word with a scheme joined by `//` is something to fetch.
    private static string? NotAUrl(string word) =>
        word.Contains("://", StringComparison.Ordinal) ? "this fetches from the address it is given" : null;

    // `@` joins a selector to a network address (`-i @host`, `-iTCP@host`). After
    // the `@`, an IPv4 address or a bracketed IPv6 literal names the socket being
    // listed; a host name means a DNS lookup.
    private static string? LsofOperand(string word)
    {
        var at = word.IndexOf('@');
        if (at < 0) return null;
        var host = word[(at + 1)..];
        // [v6]:port and v4:port both drop the port before the address is checked.
        var colon = host.StartsWith('[') ? host.IndexOf("]:", StringComparison.Ordinal) + 1 : host.IndexOf(':');
        // Drops ":port". For a bracketed host the colon is the one after ']', so "[::1]:22" keeps
        // "[::1]".
        if (colon > 0) host = host[..colon];
        // Only numeric hosts pass. A name after '@' would send a DNS query off the host.
        return Ipv4Literal.IsMatch(host) || (host.StartsWith('[') && host.EndsWith(']'))
            ? null : "lsof looks a name up on the network";
    }

    // `service` runs a path it is given as the init script.
    private static string? ServiceName(string word) =>
        word.Contains('/') ? "service runs the path it is given" : null;

    // The ip objects that may be listed, each with its listing verbs; the object
    // alone lists too.
    private static ToolRule IpRule()
    {
        // Each call builds a fresh dictionary of listing verbs. Any other verb after an object,
        // such as "add" or "del", is refused.
        static Dictionary<string, ToolRule> status() => Subs(("show list ls lst", R("", "", max: int.MaxValue)));
        static Dictionary<string, ToolRule> route() => Subs(("show list ls lst get", R("", "", max: int.MaxValue)));
        return R("", "-4 -6 -0 -s -d -o -j -p -c -r -t -a -br -brief -color -json -pretty -details -stats -statistics -oneline -iec -human -human-readable -resolve -timestamp -tshort", max: int.MaxValue,
            words: true, sub: Subs(
                ("addr address a ad link l rule ru maddr maddress mroute tunnel tun tuntap netconf vrf", R("", "", max: int.MaxValue, sub: status(), bare: true)),
                ("route r ro neigh neighbor neighbour n", R("", "", max: int.MaxValue, sub: route(), bare: true)),
                ("netns", R("", "", max: int.MaxValue, sub: Subs(("list", R(max: 0))), bare: true))));
    }

    private static ToolRule GitRule()
    {
        var log = R("#n:pswgiEFS:G:", HistoryOptions);
        var diff = R("wbpU:", DiffOptions + "--cached --staged --merge-base --exit-code --quiet");
        return R(max: int.MaxValue, sub: Subs(
            ("status", R("sbuz", "--short --branch --porcelain? --long --ignored? --untracked-files? --show-stash --ahead-behind --no-ahead-behind --renames --no-renames --null --verbose")),
            ("log", log),
            ("show", R("#n:pswgiEFS:G:", HistoryOptions + " --quiet")),
            ("diff", diff),
            ("branch", R("arvl", "--all --remotes --verbose --list --show-current --contains? --no-contains? --merged? --no-merged? --format= --sort= --color? --no-color --abbrev? --no-abbrev --ignore-case",
                after: (seen, operands) => operands != 0 && !seen.Contains("--list") ? "git branch with a name changes a branch" : null)),
            ("tag", R("ln::i", "--list --contains? --no-contains? --merged? --no-merged? --points-at= --format= --sort= --column? --no-column --color? --ignore-case",
                after: (seen, operands) => operands != 0 && !seen.Contains("-l") && !seen.Contains("--list")
                    ? "git tag with a name creates a tag" : null)),
            ("config", R("lz", "--list --get --get-all --get-regexp --get-urlmatch --global --local --system --worktree --show-origin --show-scope --name-only --null --includes --no-includes --type= --default=",
                operand: static w => w.Contains('.') ? null : "git config with this word is not a read",
                after: (seen, operands) => operands > 1
                    && !seen.Contains("--get") && !seen.Contains("--get-all") && !seen.Contains("--get-regexp") && !seen.Contains("--get-urlmatch")
                        ? "git config with a value writes the setting" : null)),
            ("remote", R("v", "--verbose", sub: Subs(
                ("get-url", R("", "--push --all", 1)), ("show", R("n"))), bare: true)),
            ("rev-parse", R("q", "--short? --abbrev-ref? --show-toplevel --git-dir --git-common-dir --is-inside-work-tree --is-inside-git-dir --is-bare-repository --show-cdup --show-prefix --verify --quiet --symbolic-full-name --symbolic --all --branches? --tags? --remotes? --absolute-git-dir")),
            ("describe", R("", "--tags --all --always --dirty? --broken? --long --abbrev= --match= --exclude= --exact-match --first-parent --candidates= --contains")),
            ("ls-files", R("cdmosukzt", "--cached --deleted --modified --others --ignored --stage --unmerged --killed --directory --no-empty-directory --exclude-standard --error-unmatch --full-name --abbrev? --eol --recurse-submodules --deduplicate")),
            ("ls-tree", R("rtdlz", "--name-only --name-status --object-only --full-name --full-tree --long --abbrev? --format=")),
            ("shortlog", R("snec", "--summary --numbered --email --committer --all --since= --until= --after= --before= --author= --no-merges --format? --group= --branches? --tags?")),
            ("name-rev", R("", "--name-only --tags --all --refs= --exclude= --no-undefined --always")),
            ("for-each-ref", R("", "--format= --sort= --count= --contains? --no-contains? --merged? --no-merged? --points-at= --shell --perl --python --tcl --color? --ignore-case")),
            ("count-objects", R("vH", "--verbose --human-readable", 0)),
            ("blame", R("lstfnepwMCL:S:", "--root --show-stats --show-name --show-number --show-email --porcelain --line-porcelain --incremental --abbrev? --date= --reverse= --ignore-rev= --color-lines --color-by-age"))));
    }

    /// <summary>
    /// The reason a single command's words are not a known read-only form, or null.
    /// One walker reads each command's arguments against its chain of rules:
    /// which operand words can write (<see cref="ToolRule.Operand"/>), what is
    /// checked after the last one (<see cref="ToolRule.After"/>), which flags take
    /// a value or an optional one (<see cref="ToolRule.Valued"/>,
    /// <see cref="ToolRule.Optional"/>), and which '+' options a tool knows
    /// (<see cref="ToolRule.Plus"/>).
    /// </summary>
    private static string? WhyNotKnownForm(string name, IReadOnlyList<string> tokens)
    {
        // These commands have no argument rules here. Plain readers were already limited by the
        // path, glob and recursion checks, and the pinned ones by their exact-form patterns in
        // BadArgs.
        if (PlainReaders.Contains(name) || PinnedByExactForm.Contains(name)) return null;
        if (name.Equals("ps", StringComparison.OrdinalIgnoreCase))
        {
            return WhyPs(tokens);
        }
        if (name.Equals("firewall-cmd", StringComparison.OrdinalIgnoreCase))
        {
            // Every word must be a query form, and there must be at least one. Bare "firewall-cmd"
            // is refused along with any unknown option.
            return tokens.Skip(1).All(FirewallQuery.IsMatch) && tokens.Count > 1
                ? null
                : "firewall-cmd is only known here for --state, --get-*, --list-*, --query-*, --info-*";
        }
        // A classified command that reaches this point without a ToolRules entry still needs
        // approval, so adding a name to ClassifiedInspectionCommands alone never allows it.
        if (!ToolRules.TryGetValue(name, out var root)) return "'" + name + "' is not a locally classified read-only command";

        var chain = new List<ToolRule> { root };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int operands = 0;
        bool afterDashDash = false;
        // Walks the words after the command name. Each word is an option, a '+' option, a
        // subcommand name that extends the chain, or an operand counted against the innermost
        // rule.
        for (int i = 1; i < tokens.Count; i++)
        {
            var word = tokens[i];
            var rule = chain[^1];
            // After "--", every remaining word is an operand, even one starting with '-' or '+'.
            if (!afterDashDash && word == "--") { afterDashDash = true; continue; }
            if (!afterDashDash && word.Length > 1 && word[0] == '-')
            {
                var reason = TakeOption(name, chain, word, tokens, ref i, seen);
                if (reason != null) return reason;
                continue;
            }
            // '+' words are treated as options only for tools that declare them (lsof). Elsewhere
            // they stay operands, so "date +%s" still reaches date's operand check.
            if (!afterDashDash && word.Length > 1 && word[0] == '+' && chain.Any(r => r.Plus != null))
            {
                // The first rule in the chain that has a Plus table decides. A true entry means
                // the option takes the next word as its value.
                if (!chain.First(r => r.Plus != null).Plus!.TryGetValue(word, out var valued)) return name + ": option '" + word + "' is not one this check knows to be read-only";
                if (!valued) continue;
                if (++i >= tokens.Count) return name + ": option '" + word + "' has no value";
                continue;
            }
            if (rule.Sub != null)
            {
                // Once a level has subcommands, the first operand word must name one. Any other
                // word is refused instead of being counted as an operand.
                if (!rule.Sub.TryGetValue(word, out var sub)) return $"'{name} {word}' is not a known read-only operation";
                chain.Add(sub);
                // Operand counts are per level. "git log a b" checks the two operands against
                // log's limit, not against git's.
                operands = 0;
                continue;
            }
            // The count is compared after incrementing. With MaxOperands 0 the first operand is
            // already refused, and with 1 the second one is.
            if (++operands > rule.MaxOperands) return name + ": more operands than a read-only form takes";
            var written = rule.Operand?.Invoke(word);
            if (written != null) return written;
        }
        var last = chain[^1];
        // A level with subcommands must be followed by one unless it is Bare. Plain "docker" or
        // "git" is refused, but plain "ip addr" lists.
        if (last.Sub != null && !last.Bare) return "'" + name + "' needs a known read-only operation";
        // After checks run for every level, outermost first, against the same seen-set and the
        // final level's operand count.
        foreach (var rule in chain)
        {
            var written = rule.After?.Invoke(seen, operands);
            if (written != null) return written;
        }
        return null;
    }

    /// <summary>
    /// Reads one option word, moving <c>i</c> past the value it takes; returns the
    /// reason <c>word</c> is not known to be read-only, or null.
    /// </summary>
    private static string? TakeOption(string name, List<ToolRule> chain, string word, IReadOnlyList<string> tokens, ref int i, HashSet<string> seen)
    {
        string unknown = name + ": option '" + word + "' is not one this check knows to be read-only";
        // find, openssl and ip spell long options with one dash ("-name", "-noout", "-json"). When
        // any rule in the chain sets Words, every dash word is looked up whole instead of being
        // split into letters.
        bool valuesAreWords = chain.Any(r => r.Words);
        if (word.StartsWith("--", StringComparison.Ordinal) || valuesAreWords)
        {
            int at = word.IndexOf('=');
            string flag = at >= 0 ? word[..at] : word;
            // The flag is recorded before it is validated, so After callbacks see every option
            // given, including ones matched further up the chain.
            seen.Add(flag);
            // The chain is searched from the innermost rule outward, so a subcommand's own
            // definition of a flag wins over the tool-level one.
            foreach (var rule in chain.AsEnumerable().Reverse())
            {
                // A plain flag written with "=value" is refused, because the rule does not know
                // what the tool does with that value.
                if (rule.Flags.Contains(flag)) return at >= 0 ? unknown : null;
                if (rule.Optional.Contains(flag)) return null;
                if (rule.Valued.Contains(flag))
                {
                    if (at >= 0) return null;
                    // A valued long option with no "=" takes the next word as its value. If no
                    // word is left, it is refused rather than read as a bare flag.
                    return ++i < tokens.Count ? null : name + ": option '" + word + "' has no value";
                }
            }
            return unknown;
        }
        for (int j = 1; j < word.Length; j++)
        {
            char flag = word[j];
            // A digit counts as a flag only when some rule in the chain allows '#'. The whole rest
            // of the word must then be digits, so "-20" passes while "-5c" falls through to the
            // letter lookup.
            if (char.IsAsciiDigit(flag) && chain.Any(r => r.Short.Contains('#')))
            {
                // -N is a line count shorthand, and that is the whole
                // word: `-5c` must ask, not be read as a five-line view.
                if (word[j..].All(char.IsAsciiDigit)) return null;
            }
            int at = -1;
            foreach (var rule in chain.AsEnumerable().Reverse())
            {
                int found = rule.Short.IndexOf(flag);
                // '#' and ':' are spec markers, not options. Without this skip, "-#" or "-:" would
                // be accepted as known flags.
                if (found < 0 || flag is '#' or ':') continue;
                // Reads the getopt spec after the letter. A plain letter gives 0 (no value), "x:"
                // gives 1 (a value, attached or as the next word), and "x::" gives 2 (an optional
                // value that must be attached). For example, with Short "L::l:", 'L' maps to 2 and
                // 'l' maps to 1.
                at = found + 1 >= rule.Short.Length || rule.Short[found + 1] != ':' ? 0
                    : found + 2 < rule.Short.Length && rule.Short[found + 2] == ':' ? 2 : 1;
                break;
            }
            if (at < 0) return unknown;
            seen.Add("-" + flag);
            seen.Add(flag.ToString());
            // An optional value must be attached, so the rest of the word is the value, not more
            // flags. Only lsof checks that value. The loop ends here either way, because nothing
            // after the value is a flag.
            if (at == 2) return ValueOf(name, word[(j + 1)..]);
            if (at == 1)
            {
                // A required value may be attached ("-n5") or be the next word ("-n 5"). When it
                // is the next word, i moves past it so the walker does not count the value as an
                // operand.
                if (j + 1 < word.Length) return null;
                return ++i < tokens.Count ? null : name + ": option '" + word + "' has no value";
            }
        }
        return null;
    }

    /// <summary>What an option's value is checked as, when it takes one.</summary>
    private static string? ValueOf(string name, string value) =>
        name == "lsof" ? LsofOperand(value) : null;

    private static string? WhyPs(IReadOnlyList<string> tokens)
    {
        for (int i = 1; i < tokens.Count; i++)
        {
            var option = tokens[i];
            // Any word mentioning env, in any case and in any position, is refused. This covers
            // "-o env", "--format=environ" and "eww"-style BSD letters alike.
            if (option.Contains("env", StringComparison.OrdinalIgnoreCase))
                return "ps would print the environment, which may hold secrets";
            // For options that take a value, the value is checked for "env" as well ("-o",
            // "cmd,env"), then skipped so it is not read as a BSD letter cluster.
            if (PsTakesValue.Contains(option))
            {
                if (i + 1 < tokens.Count && PsEnvFormat.IsMatch(tokens[i + 1]))
                    return "ps would print the environment, which may hold secrets";
                i++;
                continue;
            }
            // BSD-style words with no dash ("auxe", "e") are refused when they contain 'e',
            // because that letter shows the environment.
            if (option.Length > 0 && option[0] != '-' && option.All(char.IsAsciiLetter) && option.Contains('e'))
                return "ps would print the environment, which may hold secrets";
            // Dash clusters are refused only when 'e' appears with 'u' or 'x' ("-eux"). A lone
            // "-e" or "-ef" stays allowed.
            if (option.Length > 2 && option[0] == '-' && option[1] != '-' && option.All(c => c == '-' || char.IsAsciiLetter(c)) && option.Contains('e') && (option.Contains('u') || option.Contains('x')))
                return "ps would print the environment, which may hold secrets";
        }
        return null;
    }

    private static readonly Dictionary<string, ToolRule> ToolRules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["arp"] = R("aenvi:", "--all --numeric --verbose --device=", 1, OnlyAddress),
        ["awk"] = R("F:v:", "", operand: w => AwkProgramOperand.IsMatch(w)
            ? "awk program can run a command, read the environment or load code" : null),
        ["crontab"] = R("lu:", "", 0, after: (seen, _) => NeedsOption(seen, "-l")),
        ["date"] = R("uRI::d:r:", "--utc --universal --rfc-email --date= --reference= --rfc-3339= --iso-8601? --debug", 1, static w => w.StartsWith('+') ? null : "a date without '+' sets the clock"),
        ["dmesg"] = R("HTPSdektuxL::l:f:s:", "--human --ctime --reltime --notime --show-delta --kernel --userspace --decode --nopager --level= --facility= --buffer-size= --color? --since= --until= --time-format= --raw --syslog", 0),
        ["env"] = R(max: 0),
        ["file"] = R("bcEhiklLNprsvz0Ze:f:F:m:P:", "--brief --mime --mime-type --mime-encoding --dereference --no-dereference --keep-going --list --no-pad --print0 --raw --special-files --uncompress --exclude= --files-from= --separator= --magic-file= --parameter= --extension --apple --preserve-date"),
        ["find"] = R("", "-H -L -P -empty -readable -writable -executable -nouser -nogroup -depth -d -mount -xdev -noleaf -ignore_readdir_race -noignore_readdir_race -daystart -follow -warn -nowarn -print -print0 -ls -prune -quit -true -false -not -a -o -and -or -name= -iname= -path= -ipath= -wholename= -iwholename= -regex= -iregex= -regextype= -type= -xtype= -size= -mtime= -mmin= -atime= -amin= -ctime= -cmin= -newer= -anewer= -cnewer= -newermt= -newerct= -newerat= -newermm= -user= -group= -uid= -gid= -perm= -links= -inum= -samefile= -lname= -ilname= -fstype= -maxdepth= -mindepth= -used= -printf= -D= -O=", words: true),
        ["free"] = R("bkmghwtlv", "--bytes --kilo --mega --giga --tera --peta --kibi --mebi --gibi --tebi --pebi --human --si --lohi --total --wide --line --version", 0),
        ["getent"] = R("", "", sub: Subs(("passwd group services protocols rpc ethers aliases initgroups netgroup hosts ahosts ahostsv4 ahostsv6", R()), ("networks", R(max: 0)))),
        ["hostname"] = R("fIisdAay", "--fqdn --long --ip-address --all-ip-addresses --all-fqdns --short --domain --alias --yp --nis", 0),
        ["ifconfig"] = R("asv", "", 1),
        ["iostat"] = R("cdhkmNtxyzspHg:j:o:"),
        ["ip"] = IpRule(),
        ["iptables"] = R("LnvxSt:", "--list? --list-rules? --numeric --verbose --exact --line-numbers --table=", 2),
        ["ip6tables"] = R("LnvxSt:", "--list? --list-rules? --numeric --verbose --exact --line-numbers --table=", 2),
        ["journalctl"] = R("#ekqrxabmu:n:p:o:S:U:t:g:", "--unit= --user-unit= --lines= --priority= --boot? --dmesg --reverse --output= --output-fields= --since= --until= --no-pager --no-hostname --catalog --all --quiet --identifier= --grep= --case-sensitive? --merge --utc --system --user --list-boots --disk-usage --field= --header --no-full --full"),
        ["lspci"] = R("vnkxDtmbPMs:d:i:A:H:O:p:F:", "--version"),
        ["loginctl"] = R("alp:", "--no-pager --no-legend --all --full --property= --value --lines=", sub: Subs(
            ("list-sessions list-users list-seats session-status user-status seat-status show-session show-user show-seat", R())), bare: true),
        ["lsof"] = R("alnPRtUVwXbhOKNTi::p:u:c:g:s:d:", "", operand: LsofOperand, plus: new() { ["+D"] = true, ["+d"] = true, ["+L"] = false, ["+L1"] = false, ["+c"] = true }),
        ["mount"] = R("l", "", max: 0),
        ["mpstat"] = R("uAnTI:P:N:o:", "", 2, OnlyNumber),
        ["mtr"] = R("rnbw46c:", "--report --report-wide --no-dns --show-ips --report-cycles=", 1, OnlyAddress),
        ["netstat"] = R("tulpnarisgeWoxvA:", "--tcp --udp --listening --programs --numeric --all --route --interfaces --statistics --groups --extend --wide --timers --verbose --unix --raw --numeric-hosts --numeric-ports --numeric-users --symbolic --protocol=", max: 0),
        ["networkctl"] = R("asln:", "--no-pager --no-legend --all --stats --full --lines=", sub: Subs(
            ("list status lldp label", R())), bare: true),
        ["nft"] = R("ansjtNSy", "", sub: Subs(("list", R(operand: NftWord)))),
        ["nmcli"] = R("tpf:g:c:e:m:", "--terse --pretty --fields= --get-values= --colors= --escape= --mode= --active --order=", sub: Subs(
            ("general gen g", R("", "", sub: Subs(("status", R(max: 0)), ("hostname", R(max: 0)), ("permissions", R(max: 0)), ("logging", R(max: 0))), bare: true)),
            ("device dev d", R("", "", sub: Subs(("status", R(max: 0)), ("show", R("", "", 1)), ("lldp", R(max: 0))), bare: true)),
            ("connection con c", R("", "", sub: Subs(("show", R())), bare: true)),
            ("networking n", R("", "", sub: Subs(("connectivity", R(max: 0)))))), bare: true),
        ["ping"] = R("qnvODU46c:W:w:i:", "", 1),
        ["resolvectl"] = R("", "--no-pager --no-legend", sub: Subs(
            ("status", R()), ("statistics", R(max: 0))), bare: true),
        ["route"] = R("nveFC46", "", 0),
        ["rpm"] = R("qailfcdRs", "--query --all --info --list --file --configfiles --docfiles --requires --provides --whatprovides --whatrequires --changelog --last --scripts --triggers --qf= --queryformat= --nosignature --nodigest", after: (seen, _) => !seen.Contains("q") && !seen.Contains("--query") ? "rpm is only known here in query mode" : null),
        ["openssl"] = R("", "", words: true, sub: Subs(
            ("version", R("", "-a -v -b -o -f -p -d -e -r -c", 0, words: true)),
            ("x509", R("", "-noout -text -subject -issuer -dates -startdate -enddate -serial -fingerprint -sha1 -sha256 -md5 -hash -pubkey -email -modulus -alias -purpose -in= -inform= -ext= -nameopt= -checkend=", 0, words: true)),
            ("req", R("", "-noout -text -subject -verify -pubkey -in= -inform= -nameopt=", 0, words: true)),
            ("crl", R("", "-noout -text -issuer -lastupdate -nextupdate -hash -fingerprint -in= -inform=", 0, words: true)),
            ("verify", R("", "-verbose -CAfile= -CApath= -untrusted= -purpose=", words: true)),
            ("ciphers", R("", "-v -V -s -tls1_2 -tls1_3", 1, words: true)),
            ("list", R("", "-cipher-algorithms -digest-algorithms -public-key-algorithms -cipher-commands -digest-commands -public-key-methods", 0, words: true)),
            ("asn1parse", R("", "-in= -inform=", 0, words: true)),
            ("dgst", R("", "-md5 -sha1 -sha256 -sha384 -sha512 -hex -r", words: true)))),
        ["sar"] = R("uqrBbdFHSvwWyhAn:I:P:f:s:e:", "", 2, OnlyNumber),
        ["sed"] = R("nErsuzl:e:", "--quiet --silent --regexp-extended --separate --null-data --expression= --posix --unbuffered --line-length="),
        ["service"] = R("", "--status-all", 2, ServiceName, after: (seen, operands) => !seen.Contains("--status-all")
            ? operands != 2 ? "service is only known here as 'service NAME status'" : null
            : operands != 0 ? "service --status-all takes nothing else" : null),
        ["sort"] = R("bdfgiMhnRrVcCmsuzk:t:S:", "--ignore-leading-blanks --dictionary-order --ignore-case --general-numeric-sort --ignore-nonprinting --month-sort --human-numeric-sort --numeric-sort --random-sort --reverse --version-sort --check? --merge --stable --unique --zero-terminated --key= --field-separator= --buffer-size= --parallel="),
        ["ss"] = R("sa4l06tudwxSpnreomiZzbHOA:f:", "--tcp --udp --listening --all --processes --numeric --extended --options --memory --info --summary --no-header --oneline --resolve --unix --raw --sctp --ipv4 --ipv6 --family= --query=", operand: SsFilter),
        ["sysctl"] = R("anqNbeAXdr:", "--all --values --names --quiet --binary --ignore --pattern=", operand: static w => w.Contains('=') ? "sysctl with a value changes the kernel" : null),
        ["systemctl"] = R("alqt:n:p:", SystemdCommon, sub: Subs(
            ("status show cat is-active is-enabled is-failed list-units list-unit-files list-sockets list-timers list-jobs list-machines", R()),
            ("list-dependencies", R("", "--reverse --before --after --recursive")),
            ("is-system-running get-default", R(max: 0))), bare: true),
        ["tail"] = R("qvz#n:c:", "--lines= --bytes= --quiet --silent --verbose --zero-terminated"),
        ["timedatectl"] = R("a", "--no-pager --no-legend --all --property= --value", sub: Subs(
            ("status show list-timezones timesync-status show-timesync", R())), bare: true),
        ["top"] = R("bcHiSs1n:d:p:u:U:o:O:w:E:e:", "", 0),
        ["uniq"] = R("cdDiuzf:s:w:", "--count --repeated --all-repeated? --group? --ignore-case --unique --zero-terminated --skip-fields= --skip-chars= --check-chars=", 1),
        ["vmstat"] = R("andDtwmfsS:p:", "--active --no-first --disk --disk-sum --stats --slabs --forks --timestamp --wide --unit= --partition=", 2, OnlyNumber),
        ["apt"] = AptTool(true),
        ["apt-get"] = AptTool(false),
        ["apt-cache"] = R("nqa", "--names-only --quiet? --full --installed", sub: Subs(
            ("policy search show showpkg depends rdepends madison stats", R()))),
        ["dpkg"] = R("lLsSpCa", "--list --listfiles --status --search --print-avail --audit --get-selections --print-architecture --print-foreign-architectures --compare-versions --simulate --no-act --dry-run --configure --pending",
            after: (seen, _) => seen.Contains("--configure") && !seen.Contains("--simulate") && !seen.Contains("--no-act") && !seen.Contains("--dry-run")
                ? "dpkg --configure changes packages" : null),
        ["dpkg-query"] = R("lLsSWf:", "--list --listfiles --status --search --show --showformat="),
        ["docker"] = ContainerTool(),
        ["podman"] = ContainerTool(),
        ["ethtool"] = R("ikSagclmd", "--driver --show-features --statistics --show-pause --show-ring --show-channels --show-coalesce --module-info --dump-regs", 1),
        ["flatpak"] = R("d", "--app --runtime --user --system --columns= --show-details", sub: Subs(
            ("list info remotes ps history", R()))),
        ["git"] = GitRule(),
        ["helm"] = R("An:o:aq", "--namespace= --all-namespaces --output= --all --deployed --failed --pending --date --reverse --filter= --max= --offset= --no-headers --time-format= --revision= --short", sub: Subs(
            ("list ls status history hist version", R()),
            ("get", R("", "", sub: Subs(("values manifest notes hooks all metadata", R())))),
            ("show inspect", R("", "", sub: Subs(("chart values readme crds all", R(operand: NotAUrl))))),
            ("repo", R("", "", sub: Subs(("list ls", R(max: 0))))))),
        ["kubectl"] = R("An:o:l:c:p", "--namespace= --all-namespaces --output= --selector= --field-selector= --sort-by= --no-headers --show-labels --show-kind --tail= --since= --since-time= --timestamps --container= --previous --all-containers --prefix --ignore-not-found --chunk-size= --request-timeout= --client --short", sub: Subs(
            ("get describe", R("", "", operand: static w => SecretKind.IsMatch(w) ? "shows the values of Kubernetes secrets" : null)),
            ("logs top version cluster-info api-resources api-versions explain", R()),
            ("config", R("", "", sub: Subs(("view current-context get-contexts get-clusters get-users", R(max: 1))))),
            ("auth", R("", "", sub: Subs(("can-i", R())))),
            ("rollout", R("", "", sub: Subs(("history", R())))))),
        ["snap"] = R("", "--all --abs-time --unicode= --color=", sub: Subs(
            ("list info version changes change tasks services connections", R()))),
        ["ufw"] = R("", "", sub: Subs(("status", R(max: 2)), ("version", R(max: 0)))),
        ["yq"] = R("rePCMno:", "--raw-output --exit-status --prettyPrint --colors --no-colors --null-input --output-format=", operand: static w => YqUnsafe.IsMatch(w) ? "yq program can read the environment or load files" : null),
        ["zfs"] = R("Hprs:S:o:t:d:", "", sub: Subs(
            ("list get", R()))),
        ["zpool"] = R("vxHLPpgo:T:", "", sub: Subs(
            ("status list get history version", R(operand: NotANumber)))),
    };

    private static readonly Regex PsEnvFormat = Rx("env", RegexOptions.IgnoreCase);

    private static readonly HashSet<string> PsTakesValue = new(StringComparer.Ordinal)
    {
        "-o", "-O", "-p", "-q", "-u", "-U", "-g", "-G", "-C", "-t",
        "--pid", "--ppid", "--user", "--User", "--group", "--Group", "--sort", "--format", "--tty", "--sid",
    };
}
