# Stand-in for the local ANPR Studio bundle (valredex_anpr), not the real program; see server.py.
