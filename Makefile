all: bin/meet-audio.exe bin/libMmdevapi.so

bin/meet-audio.exe: src/meet-audio.cs src/meet-audio.csproj
	dotnet build src/meet-audio.csproj -o bin

# The audio service's stand-in, beside the .exe where Mono finds it.
bin/libMmdevapi.so: stubs/mmdevapi.c
	mkdir -p bin
	gcc -shared -fPIC -O2 -Wall -o $@ $<

test: all
	dotnet test tests

.PHONY: all test
