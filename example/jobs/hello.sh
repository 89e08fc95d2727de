#!/bin/sh
# Started by the example job's Run any Program step.
echo "Hello from the workflow: $*"
