#!/bin/sh
# The sample application of the stand-in deployment: it prints one line when it starts.
echo "Sample application 1.0.0.5 started from $(dirname "$0")."
