-- A small prosody (real XMPP server) for XMPPHelper's runs and tests, on 127.0.0.1 only.
-- XMPP_PORT picks the client port (default 5222), XMPP_DATA the folder for its users and pid file.
local data = ENV_XMPP_DATA or "/tmp/xmpphelper-prosody"
daemonize = false
run_as_root = true
pidfile = data .. "/prosody.pid"
data_path = data
certificates = data
c2s_ports = { tonumber(ENV_XMPP_PORT) or 5222 }
c2s_interfaces = { "127.0.0.1" }
s2s_ports = { }
http_ports = { }
https_ports = { }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_plain"
modules_enabled = { "roster", "saslauth", "disco", "ping", "posix" }
log = { info = "*console" }
VirtualHost "localhost"
