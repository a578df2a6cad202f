t8.exe: src/*.cs
	mcs src/*.cs -out:$@

test: t8.exe
	mono t8.exe | diff - src/t8.out
	grep -q MultiMethodTarget Proxies.dll
	@echo 1 passed, 0 failed
