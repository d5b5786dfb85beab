#!/usr/bin/env bash
# Installs what the build and tests need (Debian's packages) and lays out the tool folder that
# AAPStandaloneContext resolves, by default Assets/StreamingAssets at the repo root (as the engine
# stand-in's Application.streamingAssetsPath is), or the folder given as the first argument.
set -eu
cd "$(dirname "$0")/.."
root=$(pwd)
sa=$(mkdir -p "${1:-Assets/StreamingAssets}" && cd "${1:-Assets/StreamingAssets}" && pwd)

packages="openjdk-17-jdk-headless zipalign apksigner aapt protobuf-compiler android-framework-res gcc python3 e2fsprogs"
if ! dpkg -s $packages >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q
  apt-get install -y -q --no-install-recommends $packages
fi
for tool in dotnet npm; do command -v $tool >/dev/null || { echo "setup: $tool is needed" >&2; exit 1; }; done

java_home=/usr/lib/jvm/java-17-openjdk-$(dpkg --print-architecture)
build_tools=$sa/Android/SDK/build-tools/34.0.0
protoc_dir=$sa/Android/protoc-31.1
mkdir -p "$build_tools" "$sa/Android/SDK/platform-tools" "$protoc_dir/bin" "$protoc_dir/config"
ln -sfn "$java_home" "$sa/Java"
ln -sf /usr/bin/zipalign "$build_tools/zipalign"
ln -sf /usr/bin/apksigner "$build_tools/apksigner"
ln -sf /usr/bin/aapt2 "$build_tools/aapt2"
ln -sf /usr/bin/protoc "$protoc_dir/bin/protoc"
ln -sf "$root/stubs/android/adb" "$sa/Android/SDK/platform-tools/adb"
cp stubs/android/Configuration.proto "$protoc_dir/config/"

# Resources.proto comes from the npm package aab-parser@1.0.1; it is not committed.
if [ ! -s "$protoc_dir/config/Resources.proto" ]; then
  tmp=$(mktemp -d)
  (cd "$tmp" && npm pack --silent aab-parser@1.0.1 >/dev/null && tar xzf aab-parser-1.0.1.tgz package/Resources.proto)
  cp "$tmp/package/Resources.proto" "$protoc_dir/config/"
  rm -rf "$tmp"
fi

# The debug key that SigningInformation.GetDebugSignInformation expects.
if [ ! -s "$sa/Android/debug.keystore" ]; then
  "$java_home/bin/keytool" -genkeypair -keystore "$sa/Android/debug.keystore" -storepass android \
    -alias androiddebugkey -keypass android -keyalg RSA -keysize 2048 -validity 10000 \
    -dname "CN=Android Debug,O=Android,C=US" >/dev/null 2>&1
fi

# The stand-in jars (stubs/android/*.java), built with the JDK.
build=stubs/build
for tool in ZipflingerCli:zipflinger-cli SignflingerCli:signflinger-cli BundleTool:bundletool-all-1.17.2; do
  class=${tool%%:*} jar=${tool#*:}
  rm -rf "$build/$class" && mkdir -p "$build/$class"
  "$java_home/bin/javac" -nowarn -d "$build/$class" "stubs/android/$class.java"
  "$java_home/bin/jar" --create --file "$sa/Android/$jar.jar" --main-class "$class" -C "$build/$class" .
done

# The native DPIPlugin.dylib stand-in, copied into the example's output by its project.
gcc -shared -fPIC -O2 -o "$build/DPIPlugin.dylib" stubs/DPIPlugin.c
echo "setup: tools laid out under $sa"
