"""Stand-in for the engine sidecar, the program's Python BitTorrent engine, which is not in this
repository and can't be had here. It speaks the same JSON-lines protocol on stdin/stdout and serves
the same HTTP range URLs, using only the standard library. Its swarm is a local folder
(TVS_SWARM_DIR) holding each torrent's complete content and .torrent files; pieces are read from
there, checked against the torrent's SHA-1 hashes and written into the save folder. It contacts no
tracker and no real peer swarm. Run it as `python -m tvs_engine` with this folder's parent on
PYTHONPATH."""
